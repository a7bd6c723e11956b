/*
 * Builds in code the status bar's items panel and the per-item row template. Each row binds by
 * property name to its item's data context, so the dot, count and progress track follow the item's
 * busy, paused, failed and live flags. Sizes and brushes are read from resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Sybevel.App.Controls;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views;

public partial class StatusBarView : UserControl
{
    private static Control BuildItemsPanel()
    {
        var panel = new FitRowPanel();
        // Template priority lets a local value or style trigger still override this 18 spacing.
        panel.SetValue(FitRowPanel.SpacingProperty, 18d, BindingPriority.Template);
        return panel;
    }

    private static Control BuildItem()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The row carries the accessible name, so the item is announced as one element.
        row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var dot = new Ellipse();
        row.Children.Add(dot);
        dot.Classes.Add("dot");
        // Each class is toggled by its flag, so styles targeting the dot can recolor it per state.
        dot.BindClass("busy", new Binding("IsBusy"), null);
        dot.BindClass("paused", new Binding("IsPaused"), null);
        dot.BindClass("failed", new Binding("IsFailed"), null);

        var label = new TextBlock();
        row.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // A resource observable keeps the size updated if the resource changes later.
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("App.Size.Sm"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("App.Brush.Ink2"));
        label.VerticalAlignment = VerticalAlignment.Center;

        var count = new TextBlock();
        row.Children.Add(count);
        count.Classes.Add("n");
        count.BindClass("live", new Binding("IsLive"), null);
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(TextBlock.FontSizeProperty, count.GetResourceObservable("App.Size.Sm"));

        var track = new Border();
        row.Children.Add(track);
        track.Width = StatusFolder.TrackWidth;
        track.Height = 3;
        track.VerticalAlignment = VerticalAlignment.Center;
        track.Bind(Border.BackgroundProperty, track.GetResourceObservable("App.Brush.Rule2"));
        // The track shows only while IsLive is true, the same flag that adds the count's live
        // class.
        track.Bind(Visual.IsVisibleProperty, new Binding("IsLive"));

        var fill = new Border();
        track.Child = fill;
        // Left alignment makes the bound ProgressWidth grow from the track's left edge inside its
        // fixed width.
        fill.HorizontalAlignment = HorizontalAlignment.Left;
        fill.Bind(Layoutable.WidthProperty, new Binding("ProgressWidth"));
        fill.Bind(Border.BackgroundProperty, fill.GetResourceObservable("App.Brush.Accent"));

        return row;
    }
}
