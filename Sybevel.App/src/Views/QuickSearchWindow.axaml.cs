using System;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Sybevel.App.Controls;
using Sybevel.App.Services;
using Sybevel.App.ViewModels;
using Sybevel.App.Services.QuickSearch;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;

namespace Sybevel.App.Views;

/// <summary>
/// The Spotlight-style search popup. A small window positioned near the top of the screen
/// where the cursor is; <see cref="ShowAtCursorScreen"/> shows it there. Escape hides it,
/// and it hides when focus moves away.
/// </summary>
public partial class QuickSearchWindow : Window
{
    /// <summary>Screen fraction from the top at which the popup sits — a little above centre.</summary>
    private const double TopFraction = 0.14;

    private readonly QuickSearchViewModel? _vm;

    /// <summary>
    /// True during the <see cref="ShowAtCursorScreen"/> → <see cref="Activate"/> →
    /// <see cref="Deactivated"/> beat, so the initial deactivation caused by pulling focus
    /// (which would otherwise close the window) doesn't hide it. Cleared on the UI thread's
    /// next beat.
    /// </summary>
    private bool _showing;

    // Designer/default constructor.
    public QuickSearchWindow() => InitializeComponent();

    public QuickSearchWindow(QuickSearchViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;

        vm.HideRequested += (_, _) => Hide();

        MotionService.Apply(this);

        // Tunnel routing lets the window see keys before the focused query box does, so arrows,
        // Enter and Tab drive the results instead of being consumed by the text box.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        // Double-click a result = Open. ResultsList itself isn't focusable, so clicks
        // never steal focus from the search box.
        ResultsList.DoubleTapped += (_, e) =>
        {
            vm.OpenSelectedCommand.Execute(null);
            e.Handled = true;
        };
        FaceButton.Click += (_, _) =>
        {
            Face.Poke();
            QueryBox.Focus();
        };

        // Dismiss when focus moves away (click elsewhere) — but not during the
        // initial Activate beat, which also fires Deactivated while it steals focus.
        Deactivated += (_, _) => { if (!_showing) Hide(); };

        Closing += (_, e) =>
        {
            // Only a user-initiated close becomes a hide, so the same window is reused next time;
            // other close reasons still close it.
            if (e.CloseReason == WindowCloseReason.WindowClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
    }

    /// <summary>
    /// Places the window on the screen holding the cursor and shows it.
    /// </summary>
    public void ShowAtCursorScreen()
    {
        // Clear before showing so the last query and results don't flash up.
        _vm?.Clear();
        PlaceOnCursorScreen();

        // Show first so the window materialises, then activate so it takes focus. Without the
        // activate, the query box doesn't reliably receive keyboard focus.
        _showing = true;
        Show();
        Activate();
        QueryBox.Focus();

        // _showing guards against the focus steal; clear it once the activation beat is over.
        Dispatcher.UIThread.Post(() => _showing = false, DispatcherPriority.Background);
    }

    private void PlaceOnCursorScreen()
    {
        // The cursor position is only read on Windows; elsewhere the popup falls back to the
        // primary screen.
        var point = OperatingSystem.IsWindows() ? QuickSearchNative.CursorPosition() : null;
        var screen = (point is { } p ? Screens?.ScreenFromPoint(p) : null) ?? Screens?.Primary;
        // With no screen information, the previous position is kept.
        if (screen is null) return;

        var area = screen.WorkingArea;

        // Center horizontally on the screen holding the cursor; sit toward the top.
        int widthPx = (int)Math.Round(Width * screen.Scaling);
        // WorkingArea is in pixels and Width in DIPs, so Width is scaled first. At scaling 1.5,
        // 648 becomes 972 px; on a 1920×1080 area that gives X 474 and Y 151. Math.Max keeps the
        // left edge on screen when the window is wider than the area.
        Position = new PixelPoint(
            area.X + Math.Max(0, (area.Width - widthPx) / 2),
            area.Y + (int)(area.Height * TopFraction));
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        bool cmd = e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        switch (e.Key)
        {
            case Key.Escape:
                Hide();
                break;
            case Key.Down:
                _vm.MoveSelection(1);
                break;
            case Key.Up:
                _vm.MoveSelection(-1);
                break;
            case Key.Tab:                                // cycle scope
                // Cmd+Tab is left unhandled for the system.
                if (cmd) return;
                _vm.CycleScope(shift ? -1 : 1);
                break;
            case Key.Back:                               // remove scope token from an empty box
                // Returning leaves Back unhandled so the box still deletes text.
                if (_vm.TryRemoveScopeFromEmptyBox()) break;
                return;                                  // not handled — let the box handle it
            case Key.Enter:                              // open selected, or reveal it with cmd
                if (cmd)
                    _vm.RevealSelectedCommand.Execute(null);
                else
                    _vm.OpenSelectedCommand.Execute(null);
                break;
            case Key.O:                                   // open selected in Sybevel
                if (cmd)
                    _vm.OpenInSybevelCommand.Execute(null);
                else return;
                break;
            default:
                // Unlisted keys stay unhandled and reach the box as typing.
                return;
        }
        e.Handled = true;
    }
}
