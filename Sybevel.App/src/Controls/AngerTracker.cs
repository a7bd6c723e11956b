using System.Runtime.CompilerServices;

namespace Sybevel.App.Controls;

/// <summary>
/// Counts the clicks an illustration has taken and says when it has taken
/// enough to look angry — shared by everything wearing the face (<see cref="CompanionFace"/>),
/// where each draws its own by listening to
/// its own <see cref="Changed"/>.
/// </summary>
/// <remarks>
/// Keyed by the <i>artwork</i>, not the control drawing it, so every control
/// drawing the same artwork shares one count.
/// </remarks>
public sealed class AngerTracker
{
    /// <summary>How many clicks within <see cref="ClickWindow"/> count as going too far.</summary>
    public const int ClicksToAnger = 4;

    /// <summary>Clicks further apart than this start a fresh count.</summary>
    public static readonly TimeSpan ClickWindow = TimeSpan.FromSeconds(6);

    /// <summary>How long the face stays angry after the last click.</summary>
    public static readonly TimeSpan AngerLength = TimeSpan.FromMilliseconds(1700);

    /// <summary>
    /// Weak keys let a tracker go away with its artwork instead of keeping the artwork alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, AngerTracker> s_byOwner = [];

    /// <summary>The tracker for a piece of artwork, created on first use.</summary>
    public static AngerTracker For(object owner)
        => s_byOwner.GetValue(owner, _ => new AngerTracker());

    private readonly Queue<TimeSpan> _clicks = new();
    /// <summary>
    /// MinValue keeps IsAngry false at any time. AngrySince checks for it because subtracting
    /// AngerLength from it would overflow.
    /// </summary>
    private TimeSpan _angryUntil = TimeSpan.MinValue;

    /// <summary>Any change of <see cref="IsAngry"/>: true on the click that
    /// angers the face, false when it stops being angry.</summary>
    public event EventHandler<bool>? Changed;

    /// <summary>When the current anger began.</summary>
    /// <remarks>
    /// <see cref="TimeSpan.MinValue"/> until the first anger.
    /// </remarks>
    public TimeSpan AngrySince => _angryUntil == TimeSpan.MinValue ? TimeSpan.MinValue : _angryUntil - AngerLength;

    /// <summary>True while clicking has made the face angry.</summary>
    public bool IsAngry(TimeSpan now) => now < _angryUntil;

    /// <summary>
    /// Says a click happened at <paramref name="now"/>. Returns true if that
    /// click is the one that angers the face.
    /// </summary>
    /// <remarks>
    /// Does not raise <see cref="Changed"/>; callers do that through <see cref="Announce"/>.
    /// </remarks>
    public bool Click(TimeSpan now)
    {
        // Clicks while angry are ignored and not queued, so they neither lengthen the anger nor
        // count toward the next one.
        if (IsAngry(now))
        {
            return false;
        }
        // Only clicks under six seconds before now count. Clicks at 0, 2 and 4 s, then one at 7 s,
        // leave 2, 4 and 7, which is three, so there is no anger yet.
        while (_clicks.Count > 0 && now - _clicks.Peek() >= ClickWindow)
        {
            _clicks.Dequeue();
        }
        _clicks.Enqueue(now);
        if (_clicks.Count < ClicksToAnger)
        {
            return false;
        }
        // Cleared so that, once the anger ends, four fresh clicks are needed.
        _clicks.Clear();
        _angryUntil = now + AngerLength;
        return true;
    }

    /// <summary>Tells every control listening to this tracker.</summary>
    public void Announce(bool angry) => Changed?.Invoke(this, angry);
}
