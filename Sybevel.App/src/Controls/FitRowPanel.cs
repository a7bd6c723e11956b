using Avalonia;
using Avalonia.Controls;

namespace Sybevel.App.Controls;

/// <summary>
/// Lays its children out in one row, <see cref="Spacing"/> apart, and shows only as many as fit
/// the width it is given: the first child that would overflow, and every one after it, is left out.
/// </summary>
public sealed class FitRowPanel : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<FitRowPanel, double>(nameof(Spacing));

    static FitRowPanel() => AffectsMeasure<FitRowPanel>(SpacingProperty);

    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            var next = width + (width > 0 ? Spacing : 0) + child.DesiredSize.Width;
            if (next > availableSize.Width) break;
            width = next;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        var fits = true;
        foreach (var child in Children)
        {
            var w = child.DesiredSize.Width;
            fits = fits && x + w <= finalSize.Width;
            // A child that does not fit is arranged to nothing, so it draws nowhere.
            child.Arrange(fits ? new Rect(x, 0, w, finalSize.Height) : default);
            x += w + Spacing;
        }
        return finalSize;
    }
}
