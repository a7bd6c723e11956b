using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Sybevel.App.Controls;

namespace Sybevel.App.Views;

/// <summary>
/// The identity moment: the companion face surfaces from the ground and
/// settles into place.
/// </summary>
public sealed class SplashView : UserControl
{
	private const double FaceSize = 48;
	/// <summary>
	/// The face starts 6 DIPs below rest, with positive Y pointing down, and rises to 0.
	/// </summary>
	private const double SettleDip = 6;
	/// <summary>
	/// Both animations end after 420 ms, yet PlayAsync still waits the full 1250 ms of Duration. A
	/// caller awaiting it therefore sees the settled face for the rest of that time.
	/// </summary>
	private const double FadeMs = 420;

	public SplashView()
	{
		_face = new CompanionFace
		{
			IsAnimated = false,
			Width = FaceSize,
			Height = FaceSize,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			RenderTransform = new TranslateTransform()
		};
		Content = _face;
		// Starting from the initial frame keeps a newly staged view invisible until it is played
		// or set to its final frame.
		ApplyInitialFrame();
	}

	/// <summary>
	/// Full length of <see cref="PlayAsync"/>.
	/// </summary>
	public static TimeSpan Duration => TimeSpan.FromMilliseconds(1250);

	/// <summary>The settled state: fully present, at rest on the ground.</summary>
	public void ApplyFinalFrame() => SetFrame(opacity: 1, y: 0);

	/// <summary>The first frame before animation: invisible, nudged below rest.</summary>
	public void ApplyInitialFrame() => SetFrame(opacity: 0, y: SettleDip);

	/// <summary>Fades the face in while it settles, lasting at least <see cref="Duration"/>.</summary>
	public Task PlayAsync(CancellationToken token = default) => Task.WhenAll(
		Run(OpacityProperty, 0, 1, token),
		Run(TranslateTransform.YProperty, SettleDip, 0, token),
		Task.Delay(Duration, token));

	private void SetFrame(double opacity, double y)
	{
		_face.Opacity = opacity;
		// Any other render transform is replaced, so the Y offset always has a TranslateTransform
		// to land on.
		var translate = _face.RenderTransform as TranslateTransform
						?? (TranslateTransform)(_face.RenderTransform = new TranslateTransform());
		translate.Y = y;
	}

	private Task Run(AvaloniaProperty property, double from, double to, CancellationToken token)
	{
		// FillMode.Forward holds the end value after the animation finishes, so the face stays
		// visible and at rest.
		var animation = new Animation
		{
			Duration = TimeSpan.FromMilliseconds(FadeMs),
			Easing = new CubicEaseOut(),
			FillMode = FillMode.Forward,
			Children =
			{
				new KeyFrame { Cue = new Cue(0), Setters = { new Setter(property, from) } },
				new KeyFrame { Cue = new Cue(1), Setters = { new Setter(property, to) } }
			}
		};
		// Cancelling the token stops the animation early.
		return animation.RunAsync(_face, token);
	}

	private readonly CompanionFace _face;
}
