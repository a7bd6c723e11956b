using Avalonia;
using Avalonia.Controls;
using System.Diagnostics;
using Avalonia.Animation.Easings;
using Avalonia.Threading;

namespace Sybevel.App.Controls;

/// <summary>
/// Drives a 0→1 value over a duration using the host's frame callback, reading real elapsed time
/// on each frame. Settles exactly at 1; the returned action snaps it straight to the end.
/// </summary>
internal static class Tween
{
	public static readonly SplineEasing Settle = new() { X1 = 0.22, Y1 = 1, X2 = 0.36, Y2 = 1 };

	private static readonly TimeSpan Grace = TimeSpan.FromMilliseconds(70);

	/// <param name="apply">Receives the eased fraction (0..1), not raw time: eased once via
	/// <see cref="Settle"/>.</param>
	public static Action Run(Control host, TimeSpan delay, TimeSpan duration, Action<double> apply, Action? done = null)
	{
		var finished = false;
		void Finish()
		{
			// Finish may be called by the last tick, the timer and the returned action. Only the
			// first call applies 1 and runs done.
			if (finished) return;
			finished = true;
			apply(1);
			done?.Invoke();
		}

		// The start value is set before anything else, so the host shows state 0 straight away,
		// even on the snap path.
		apply(0);

		// Headless (tests, pre-show): no frame source — snap straight to the end.
		if (TopLevel.GetTopLevel(host) is not { } top)
		{
			Finish();
			return Finish;
		}

		var start = Stopwatch.GetTimestamp();
		void Tick(TimeSpan _)
		{
			if (finished) return;
			// The fraction is negative during the delay. With a delay of 100 ms and a duration of
			// 200 ms, 200 ms elapsed gives 0.5.
			var f = (Stopwatch.GetElapsedTime(start) - delay) / duration;
			if (f >= 1)
			{
				Finish();
				return;
			}
			// A value of 1 never passes through Ease here; only Finish applies it.
			apply(f <= 0 ? 0 : Settle.Ease(f));
			top.RequestAnimationFrame(Tick);
		}

		// A raw RequestAnimationFrame is one-shot — each callback requests the next.
		top.RequestAnimationFrame(Tick);

		// The end must land even if frames stop arriving.
		DispatcherTimer.RunOnce(Finish, delay + duration + Grace);
		return Finish;
	}
}
