using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>Breathing room left above the control scrolled into view. Just enough to hint that
    /// there's something above.</summary>
    private const double ScrollAir = 8;

    private SettingsViewModel? _vm;

    public SettingsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Tunnel, so the page sees keys before the focused control does: every key while the hotkey
        // is being recorded, and Esc wherever focus is on the page.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // The page can be torn down without DataContextChanged ever firing with null. Drop the
        // subscription rather than wait for the next data-context change to clean it up.
        DetachedFromVisualTree += (_, _) => Watch(null);
    }

    // Async void is confined here to the one place a DataContext change can come from: a failed
    // refresh or focus request must not take the app down, and nothing above re-observes the task.
    private async void OnDataContextChanged(object? sender, EventArgs e)
    {
        Watch(DataContext as SettingsViewModel);

        try
        {
            if (_vm is not { } vm)
            {
                return;
            }

            await vm.RefreshAsync();
            // Handed over or left while the refresh ran: the focus stays with its model for when
            // that model is shown again.
            if (!ReferenceEquals(_vm, vm))
            {
                return;
            }

            var focus = vm.TakePendingFocus();
            // Background priority lets pending layout run first, so the page's controls are placed
            // before they are scrolled to or focused.
            Dispatcher.UIThread.Post(() => ApplyFocus(focus), DispatcherPriority.Background);
        }
        catch (Exception)
        {
            // The view is already shown; a failed refresh isn't worth tearing the process down.
        }
    }

    // Hand the page over: a slow refresh must not land on a page you have already left, and the new
    // page must not read the last one's leftovers if this one never comes back.
    private void Watch(SettingsViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.FocusRequested -= OnFocusRequested;
        }

        _vm = vm;

        if (_vm is not null)
        {
            _vm.FocusRequested += OnFocusRequested;
        }
    }

    /// <summary>
    /// _vm is read when the post runs, not when the event fired, so the focus is taken from
    /// whichever model is watched by then.
    /// </summary>
    private void OnFocusRequested(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => ApplyFocus(_vm?.TakePendingFocus()), DispatcherPriority.Background);

    private void ApplyFocus(SettingsFocus? focus)
    {
        if (focus is null)
        {
            // Nothing specific was asked for: only put focus on the heading when it isn't already
            // somewhere inside the page.
            if (!IsKeyboardFocusWithin)
            {
                this.FindControl<TextBlock>("SectionHeading")?.Focus(NavigationMethod.Unspecified);
            }

            return;
        }

        // Scroller is in this view's name scope, but SkippedHeading sits inside a section's own
        // template, so the heading is looked for through the visual tree instead.
        var scroller = this.FindControl<ScrollViewer>("Scroller");

        // The skipped list sits below the other sections. Scroll its heading to the top, with a
        // little air above it, and focus it so the list doesn't stay hidden below the fold.
        if (focus is SettingsFocus.SkippedList
            && this.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(c => c.Name == "SkippedHeading") is { } heading
            && scroller?.Content is Visual content)
        {
            var offset = heading.TranslatePoint(default, content);
            if (offset is { } o)
            {
                // A heading at Y=300 in the content scrolls to 292; a heading within the top 8
                // pixels clamps to 0, since the offset can't go negative.
                scroller!.Offset = new Vector(0, Math.Max(0, o.Y - SettingsView.ScrollAir));
                heading.Focus(NavigationMethod.Unspecified);
                return;
            }
        }

        // Any other request, or a skipped list that can't be located, starts the page at the top
        // with focus on the heading.
        if (scroller is not null)
        {
            scroller.Offset = default;
        }

        this.FindControl<TextBlock>("SectionHeading")?.Focus(NavigationMethod.Unspecified);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // While recording the hotkey, every key belongs to the recorder; swallowing it stops Esc
        // from taking you off the page.
        if (_vm.General.IsRecording)
        {
            // Marked handled before the recorder starts, since its task isn't awaited and the key
            // must not route any further.
            e.Handled = true;
            _ = _vm.General.RecordKeyAsync(e.Key, e.KeyModifiers);
            return;
        }

        // Esc wherever focus is on the page; the key is only consumed when the page acted on it.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && _vm.HandleEscape())
        {
            e.Handled = true;
        }
    }
}
