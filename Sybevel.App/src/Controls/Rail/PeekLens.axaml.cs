using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Sybevel.App.Services;

namespace Sybevel.App.Controls.Rail;

/// <summary>
/// A cut-in lens: the folder names open to the left of the rail, shaped as a
/// half-rounded surface. It is a single element that rolls open from the rail.
/// </summary>
public partial class PeekLens : UserControl
{
    private const double ClosedScale = 0.15;
    private const double ClosedHeight = 160;

    private static readonly SplineEasing Ease = new(0.22, 1, 0.36, 1);

    private readonly ItemsControl _names;
    private readonly Border[] _shape;
    private double _top;

    public PeekLens()
    {
        InitializeComponent();

        _names = this.FindControl<ItemsControl>("Names")!;
        _shape = [this.FindControl<Border>("Fill")!, this.FindControl<Border>("Cutout")!,
                  this.FindControl<Border>("Edge")!];

        // Born closed, collapsed against the rail.
        SetHeight(ClosedHeight);
        RenderTransform = LensTransform(0, ClosedScale);
    }

    /// <summary>Whether the lens is currently shown.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Opens the lens beside <paramref name="strip"/> at <paramref name="origin"/>.
    /// </summary>
    public void Show(double y, ItemsControl strip, Point origin)
    {
        var height = PeekMath.LensHeightFor(strip.ItemCount);
        SetHeight(height);
        _top = PeekMath.LensTop(y, strip.ItemCount);

        Canvas.SetLeft(this, origin.X);
        Canvas.SetTop(this, origin.Y);

        var reduceMotion = MotionService.ReduceMotion;

        // Transitions first, at rest, so the collapsed state is set without animating.
        if (!IsOpen)
        {
            // Transitions are dropped before the collapsed transform is set, so the jump to the
            // new row's collapsed position is not animated.
            Transitions = null;
            _names.Transitions = null;
            // With reduced motion the collapsed state already sits at full width, and no
            // transitions are attached, so the lens appears at once instead of rolling open.
            RenderTransform = LensTransform(_top, reduceMotion ? 1 : ClosedScale);
            // This offsets the lens's own translate, so the names keep the same vertical place
            // wherever the lens sits.
            _names.RenderTransform = Shift(-_top);
            if (!reduceMotion)
            {
                Transitions = LensTransitions();
                _names.Transitions = new Transitions { new TransformOperationsTransition
                {
                    Property = RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(200),
                    Easing = Ease,
                }};
            }
            IsOpen = true;
            IsHitTestVisible = true;
        }

        // Then the resting value. Going from the collapsed state in the branch above to
        // the resting state here is what the transitions carry.
        RenderTransform = LensTransform(_top, 1);
        _names.RenderTransform = Shift(-_top);
        Opacity = 1;
        for (var i = 0; i < _names.ItemCount; i++)
            if (_names.ContainerFromIndex(i) is { } c)
                c.Opacity = PeekMath.NameOpacity(PeekMath.RowDistance(y, i));

        Glow(strip, y);
    }

    public void Hide(ItemsControl strip)
    {
        // Repeated Hide calls do nothing.
        if (!IsOpen) return;
        IsOpen = false;
        // A closed lens stops taking pointer input so clicks reach what lies beneath it.
        IsHitTestVisible = false;
        Opacity = 0;
        // Closing reuses the last top so the lens collapses in place instead of sliding back.
        RenderTransform = LensTransform(_top, ClosedScale);
        Glow(strip, null);
    }

    /// <summary>
    /// The pill carries the glow while it is out: its own mark, scaled by the ribbon's
    /// curve, and its own tones. The container keeps none of it.
    /// </summary>
    private static void Glow(ItemsControl strip, double? y)
    {
        for (var i = 0; i < strip.ItemCount; i++)
        {
            // The strip's item is a ContentPresenter when ItemTemplate is DataTemplate, not the Button,
            // so the pill has to be reached through the content it hosts.
            if (strip.ContainerFromIndex(i) is not ContentPresenter { Child: Button flap } ||
                flap.Content is not Border mark) continue;

            var glow = y is { } v ? PeekMath.Glow(PeekMath.RowDistance(v, i)) : 0;
            var tone = PeekMath.Tone(glow);
            mark.Classes.Set("ink2", tone == MarkTone.Ink2);
            mark.Classes.Set("ink", tone == MarkTone.Ink);
            // Clearing the value, rather than setting a scale of 1, lets any styled transform
            // apply again.
            if (glow <= 0) mark.ClearValue(RenderTransformProperty);
            else
            {
                var (sx, sy) = PeekMath.MarkScale(glow);
                var b = TransformOperations.CreateBuilder(1);
                b.AppendScale(sx, sy);
                mark.RenderTransform = b.Build();
            }
        }
    }

    private static TransformOperations LensTransform(double top, double scaleX)
    {
        var b = TransformOperations.CreateBuilder(2);
        b.AppendTranslate(0, top);
        // Translate comes before scale. With the transform origin at the left edge, the horizontal
        // scale rolls the lens out from the rail side.
        b.AppendScale(scaleX, 1);
        return b.Build();
    }

    private static TransformOperations Shift(double y)
    {
        var b = TransformOperations.CreateBuilder(1);
        b.AppendTranslate(0, y);
        return b.Build();
    }

    private static Transitions LensTransitions() => new()
    {
        new TransformOperationsTransition
        {
            Property = RenderTransformProperty,
            Duration = TimeSpan.FromMilliseconds(200),
            Easing = Ease,
        },
        new DoubleTransition
        {
            Property = OpacityProperty,
            Duration = TimeSpan.FromMilliseconds(140),
            Easing = new CubicEaseOut(),
        },
    };

    private void SetHeight(double height)
    {
        // Only the right corners are rounded, by half the height, for example 80 for a height of
        // 160.
        var radius = new CornerRadius(0, height / 2, height / 2, 0);
        foreach (var p in _shape)
        {
            p.Height = height;
            p.CornerRadius = radius;
        }
    }
}
