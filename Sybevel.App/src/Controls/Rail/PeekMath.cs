using Avalonia.Input;

namespace Sybevel.App.Controls.Rail;

/// <summary>
/// The lens's gesture arithmetic, as pure functions. The view owns the frames and the
/// ticker; this class owns the numbers, so a tuning of the magnification changes here and
/// nowhere else.
///
/// Every distance here is in ROW UNITS. Rows are 32px; `Row` is the only place that fact
/// lives on the C# side.
/// </summary>
public static class PeekMath
{
    public const double Row = 32;
    /// <summary>
    /// 160px. LensHeightFor never returns more than this.
    /// </summary>
    public const double LensHeight = Row * 5;

    /// <summary>Where row `index` is centred, in px.</summary>
    public static double CentreOf(int index) => index * Row + Row / 2;

    /// <summary>How many rows away `y` sits from the centre of row `index`.</summary>
    public static double RowDistance(double y, int index) => Math.Abs(y - CentreOf(index)) / Row;

    /// <summary>A label is fully opaque at the pin and fades by 0.2 per row of distance,
    /// never dropping below 0.5.</summary>
    public static double NameOpacity(double rowDistance) => Math.Max(0.5, 1 - rowDistance * 0.2);

    /// <summary>1 at the pin, 0 two rows away. Two rows, not one: the mark has to feel the
    /// pointer from the neighbours.</summary>
    public static double Glow(double rowDistance) => Math.Max(0, 1 - rowDistance / 2);

    /// <summary>The mark's horizontal scale runs 1..1.6 and its vertical scale 1..1.45 as the glow
    /// goes from 0 to 1.</summary>
    public static (double ScaleX, double ScaleY) MarkScale(double glow) =>
        (1 + 0.6 * glow, 1 + 0.45 * glow);

    /// <summary>The mark's tone ramps rest → ink-2 → ink as it nears the pin.</summary>
    public static MarkTone Tone(double glow) =>
        glow < 0.3 ? MarkTone.Rest : glow > 0.75 ? MarkTone.Ink : MarkTone.Ink2;

    /// <summary>Focus HOLDS a peeked lens rather than resetting it when focus moved by
    /// keyboard motion (Tab or directional keys). Any other kind of focus change does not
    /// hold it.</summary>
    public static bool FocusHoldsPeek(NavigationMethod how) =>
        how is NavigationMethod.Tab or NavigationMethod.Directional;

    /// <summary>The lens frame's height for a rail `rows` entries tall: five rows at most,
    /// and never less than one row.</summary>
    public static double LensHeightFor(int rows) => Math.Min(LensHeight, Math.Max(1, rows) * Row);

    /// <summary>Where the lens's top edge lands for a peek at `y` over `rows` entries:
    /// CENTRED on the pinned row but clamped to the rail's own top/bottom. The pinned row is
    /// FLOOR(y / Row), clamped to the existing rows.</summary>
    public static double LensTop(double y, int rows)
    {
        // Zero or negative row counts still get a one-row (32px) lens.
        double height = LensHeightFor(rows);
        // Pointers above the rail or past its last row pin the first or last row; with zero rows
        // the pin is row 0. Example: y=100 over 10 rows pins row 3 (centre 112), so the centred
        // top is 112-80=32.
        double topCentred = CentreOf(Math.Clamp((int)Math.Floor(y / Row), 0, Math.Max(0, rows - 1))) - height / 2;
        // The upper bound keeps the lens inside the rail. Example: y=300 over 10 rows gives a
        // centred top of 224, clamped to 320-160=160. On rails shorter than the lens the bound is
        // 0.
        return Math.Clamp(topCentred, 0.0, Math.Max(0.0, rows * Row - height));
    }
}
