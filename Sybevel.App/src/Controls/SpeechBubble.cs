using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Sybevel.App.Controls;

/// <summary>
/// A drawn speech bubble: one continuous path (rounded body plus a filled triangular tail filling
/// flush to the body edge on the given side), so the tail shares the body's fill AND stroke — the
/// join is geometry, not an overlap, and the stroke stays a single uniform-width outline. Wraps one
/// child; the tail gutter is derived from <see cref="Tail"/> alone, so layout and the path never
/// disagree.
/// </summary>
public sealed class SpeechBubble : Decorator
{
	/// <summary>
	/// This is also the gutter width in TailRoom, so the tip lands right at the control edge.
	/// </summary>
	private const double TailLength = 8;
	/// <summary>
	/// The tail base sits this far inside the body, so the union has no seam between the tail and
	/// the body.
	/// </summary>
	private const double TailOverlap = 6;

	public static readonly StyledProperty<BubbleTail> TailProperty =
		AvaloniaProperty.Register<SpeechBubble, BubbleTail>(nameof(Tail));

	public static readonly StyledProperty<IBrush?> BackgroundProperty =
		AvaloniaProperty.Register<SpeechBubble, IBrush?>(nameof(Background));

	public static readonly StyledProperty<IBrush?> BorderBrushProperty =
		AvaloniaProperty.Register<SpeechBubble, IBrush?>(nameof(BorderBrush));

	public static readonly StyledProperty<double> CornerRadiusProperty =
		AvaloniaProperty.Register<SpeechBubble, double>(nameof(CornerRadius), 14);

	static SpeechBubble()
	{
		AffectsRender<SpeechBubble>(BackgroundProperty, BorderBrushProperty, CornerRadiusProperty,
			TailProperty);
		AffectsMeasure<SpeechBubble>(TailProperty);
	}

	public BubbleTail Tail { get => GetValue(TailProperty); set => SetValue(TailProperty, value); }
	public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
	public IBrush? BorderBrush { get => GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
	public double CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

	/// <summary>
	/// Only Left puts the gutter on the left; every other value puts it on top.
	/// </summary>
	private Thickness TailRoom => Tail == BubbleTail.Left
		? new Thickness(TailLength, 0, 0, 0)
		: new Thickness(0, TailLength, 0, 0);

	protected override Size MeasureOverride(Size availableSize)
	{
		var room = TailRoom + Padding;
		// With no child, the desired size is just the tail gutter plus padding.
		if (Child is null) return new Size(room.Left + room.Right, room.Top + room.Bottom);
		Child.Measure(availableSize.Deflate(room));
		return Child.DesiredSize.Inflate(room);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		Child?.Arrange(new Rect(finalSize).Deflate(TailRoom + Padding));
		return finalSize;
	}

	public override void Render(DrawingContext context)
	{
		var border = BorderBrush;
		// Without a border brush there is no pen, and only the fill is drawn.
		var pen = border is { } ? new Pen(border, 1) : null;
		// The 0.5 inset keeps the 1 px stroke, which is centred on the edge, inside the bounds.
		// With a Left tail, body.X is 8.5, so the tip lands at 0.5.
		var body = new Rect(Bounds.Size).Deflate(TailRoom).Deflate(0.5);
		// Nothing is drawn when the tail gutter leaves no body.
		if (body.Width <= 0 || body.Height <= 0) return;
		context.DrawGeometry(Background, pen, Outline(body, CornerRadius, Tail));
	}

	// One closed path: the rounded body with its tail TIP poking 8 px past the edge and a base
	// INTO the body (TailOverlap), so coverage never gaps a seam anywhere. Body and tail are
	// disjoint pieces unified by CombinedGeometry — a single closed curve, so the stroke is
	// uniform-width all round.
	internal static Geometry Outline(Rect body, double radius, BubbleTail tail)
	{
		// The radius is clamped to half the shorter side so opposite arcs never overlap. A body 20
		// tall with radius 14 gets r = 10.
		var r = Math.Min(radius, Math.Min(body.Width, body.Height) / 2);
		// This is half the tail base, so the base is 28 wide.
		const double half = 14.0;
		var tri = tail == BubbleTail.Left
			? Triangle(
				new Point(body.X - TailLength, body.Center.Y),
				new Point(body.X + TailOverlap, body.Center.Y - half),
				new Point(body.X + TailOverlap, body.Center.Y + half))
			: Triangle(
				new Point(body.Center.X, body.Y - TailLength),
				new Point(body.Center.X + half, body.Y + TailOverlap),
				new Point(body.Center.X - half, body.Y + TailOverlap));
		// The union merges both figures into one outline, and the body's stroke never crosses the
		// tail base.
		return new CombinedGeometry(GeometryCombineMode.Union, RoundedRect(body, r), tri);
	}

	// An explicit clockwise spline (rather than RectangleGeometry.RadiusX) keeps the outline the
	// same single closed curve as the triangle, so the combined stroke is uniform-width all round.
	private static Geometry RoundedRect(Rect rc, double r)
	{
		var geometry = new StreamGeometry();
		using var ctx = geometry.Open();
		var corner = new Size(r, r);
		ctx.BeginFigure(new Point(rc.Left + r, rc.Top), true);
		ctx.LineTo(new Point(rc.Right - r, rc.Top), true);
		ctx.ArcTo(new Point(rc.Right, rc.Top + r), corner, 0, false, SweepDirection.Clockwise);
		ctx.LineTo(new Point(rc.Right, rc.Bottom - r), true);
		ctx.ArcTo(new Point(rc.Right - r, rc.Bottom), corner, 0, false, SweepDirection.Clockwise);
		ctx.LineTo(new Point(rc.Left + r, rc.Bottom), true);
		ctx.ArcTo(new Point(rc.Left, rc.Bottom - r), corner, 0, false, SweepDirection.Clockwise);
		ctx.LineTo(new Point(rc.Left, rc.Top + r), true);
		ctx.ArcTo(new Point(rc.Left + r, rc.Top), corner, 0, false, SweepDirection.Clockwise);
		ctx.EndFigure(true);
		return geometry;
	}

	private static Geometry Triangle(Point a, Point b, Point c)
	{
		var geometry = new StreamGeometry();
		using var ctx = geometry.Open();
		ctx.BeginFigure(a, true);
		ctx.LineTo(b, true);
		ctx.LineTo(c, true);
		ctx.EndFigure(true);
		return geometry;
	}
}
