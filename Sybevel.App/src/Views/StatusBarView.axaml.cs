/*
 * Wires the status bar's summary toggle to its popup and assigns the item panel and templates in
 * code. Opening the popup moves focus into its body, and closing it returns focus to the summary
 * button. Escape closes the popup and marks the close as keyboard-driven, so focus returns with
 * Tab navigation.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace Sybevel.App.Views;

public partial class StatusBarView : UserControl
{
    private readonly Popup _pop;
    private readonly ToggleButton _summary;
    /// <summary>
    /// Set only by the Escape handler, then read and cleared by the Closed handler.
    /// </summary>
    private bool _closedByKey;

    public StatusBarView()
    {
        InitializeComponent();
        _pop = this.Get<Popup>("Pop");
        _summary = this.Get<ToggleButton>("SummaryButton");
        var body = this.Get<Border>("PopBody");
        var segments = this.Get<ItemsControl>("Segments");
        segments.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildItemsPanel());
        segments.ItemTemplate = StatusFolderTemplate;
        this.Get<ItemsControl>("PopRows").ItemTemplate = FolderRowTemplate;

        // Posted at Loaded priority so focusing runs after the popup content loads, not inside the
        // Opened event.
        _pop.Opened += (_, _) => Dispatcher.UIThread.Post(
            () => body.Focus(), DispatcherPriority.Loaded);
        _pop.Closed += (_, _) =>
        {
            _summary.Focus(_closedByKey ? NavigationMethod.Tab : NavigationMethod.Unspecified);
            // Cleared here so a later mouse or programmatic close focuses unspecified.
            _closedByKey = false;
        };
        body.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            _closedByKey = true;
            _pop.IsOpen = false;
            // Marked handled so Escape does not bubble further up.
            e.Handled = true;
        };
    }
}
