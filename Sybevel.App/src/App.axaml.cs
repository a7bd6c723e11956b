/*
 * Starts the Avalonia desktop application and connects its long-lived pieces: the schema
 * migration, theme, reactions preference, main window, tray icon, single-instance show listener,
 * Quick Search hotkey and updater. Startup runs in a fixed order, and the store schema is brought
 * up to date before any service reads from it. ShowMainWindow is the shared entry point for the
 * tray, for a second launch and for a Quick Search hand-over. On exit the hotkey, tray and show
 * listener are released, then the updater is told. Any exception during startup replaces the main
 * window with a StartupErrorWindow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Sybevel.App.Controls;
using Sybevel.App.Services;
using Sybevel.App.Services.QuickSearch;
using Sybevel.App.Services.Update;
using Sybevel.App.ViewModels;
using Sybevel.App.Views;
using Sybevel.Engine;
using Sybevel.Engine.Embedding;
using Sybevel.Engine.Storage;

namespace Sybevel.App;

public class App : Application
{
    /// <summary>
    /// Honoured only when the run_in_background setting is also true; otherwise the window is shown
    /// as usual.
    /// </summary>
    private const string BackgroundArg = "--background";
    private const string TrayIconUri = "avares://Sybevel.App/Assets/sybevel-mark-32.png";

    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private MainWindow? _mainWindow;
    private QuickSearchWindow? _quickSearch;
    private GlobalHotkeyService? _hotkey;
    private IDisposable? _showListener;
    private TrayIcon? _tray;
    private UpdateLifecycle? _updates;

    /// <summary>
    /// Set only by QuitApplication and never cleared, so it marks a deliberate quit.
    /// </summary>
    public bool IsQuitting { get; private set; }
    /// <summary>
    /// Read from settings with a default of true, and forced to false if the tray icon cannot be
    /// created.
    /// </summary>
    public bool RunInBackground { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // The brand preview is a harness of its own: it captures its frames and closes.
            if (HasArg(desktop.Args, "--splash-frames"))
            {
                desktop.MainWindow = new SplashPreviewWindow();
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // The window and shutdown are passed as lambdas, so the crash hook sees whichever
            // window is MainWindow at the time of the crash, not the one current now.
            CrashReporter.InstallUiHook(() => desktop.MainWindow, () => Program.RestartApp(() => desktop.Shutdown()));

            try
            {
                // Bring the store to the running build BEFORE any service queries it, so an upgraded
                // database never sees a query for a column it does not have yet.
                Program.Services.GetRequiredService<ISqliteStore>().EnsureSchemaUpToDateAsync()
                    .GetAwaiter().GetResult();

                // Blocks until the theme is loaded, so the main window built below starts with it.
                Program.Services.GetRequiredService<ThemeService>().InitializeAsync().GetAwaiter().GetResult();

                // Load the reactions preference before any control is built, so every control
                // created after this line already knows the setting.
                CompanionFace.DefaultReactions = Program.Services.GetRequiredService<ReactionsPreference>()
                    .LoadAsync().GetAwaiter().GetResult();

                var vm = Program.Services.GetRequiredService<MainWindowViewModel>();

                // Keyword-only mode: the engine tells us once if the model could not be read.
                var gatedEmbedder = Program.Services.GetRequiredService<GatedEmbedder>();
                // The failure may have happened before the handler below is attached, so the
                // current state is read first.
                vm.KeywordOnly = gatedEmbedder.HasLoadFailed;
                // Posted to the UI thread because the event may be raised elsewhere; the flag is
                // only ever set to true here.
                gatedEmbedder.LoadFailed += (_, _) => Dispatcher.UIThread.Post(() => vm.KeywordOnly = true);

                var state = Program.Services.GetRequiredService<AppStateService>();
                // A missing setting counts as true.
                RunInBackground = state.GetBoolSettingAsync("run_in_background", true).GetAwaiter().GetResult();

                _mainWindow = new MainWindow(vm);

                // The process ends when the main window closes.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Releases the background services before the updater hears about shutdown.
                desktop.Exit += (_, _) =>
                {
                    StopBackgroundServices();
                    _updates?.OnShutdown();
                };

                // Raised before Exit, so the updater can react while the session is ending.
                desktop.ShutdownRequested += (_, _) => _updates?.OnSessionEnding();

                StartBackgroundServices(state);
                StartUpdates();

                // Both conditions are needed: with the setting off, a launch with --background
                // still shows the window.
                if (RunInBackground && HasArg(desktop.Args, BackgroundArg))
                {
                    // Launched at login: initialize the window so it is ready, but do not show it.
                    Program.SkipSplash = true;
                    // Not awaited. MainWindow stays unset, so nothing appears until ShowMainWindow
                    // assigns it.
                    _mainWindow.EnsureInitializedAsync();
                }
                else
                {
                    desktop.MainWindow = _mainWindow;
                }
            }
            catch (Exception ex)
            {
                var filePath = CrashReporter.ReportStartupFailure(ex);
                // The file path from the crash report is passed on to the error window.
                desktop.MainWindow = new StartupErrorWindow(filePath, null);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Shows and focuses the main window: tray double-click and second-instance launch.</summary>
    public void ShowMainWindow()
    {
        if (_desktop is null || _mainWindow is null)
        {
            return;
        }

        // Captured before Show, so the license refresh and update check below run only when the
        // window was hidden, not when a visible window is merely refocused.
        var wasHidden = !_mainWindow.IsVisible;
        // Covers a background launch, where MainWindow was never assigned; once assigned, closing
        // this window ends the process.
        _desktop.MainWindow ??= _mainWindow;
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }
        _mainWindow.Show();
        _mainWindow.Activate();
        if (wasHidden)
        {
            (_mainWindow.DataContext as MainWindowViewModel)?.RefreshLicense(true);

            // Ask about upgrades, without making the person wait for the question to be answered.
            _updates?.TickAsync(atOpen: true);
        }
    }

    /// <summary>Shows the QuickSearch panel near the cursor. Called from the hotkey and the tray.</summary>
    public void ShowQuickSearch() => _quickSearch?.ShowAtCursorScreen();

    /// <summary>Quits for real: whatever the background toggle says.</summary>
    public void QuitApplication()
    {
        IsQuitting = true;
        // Does nothing if startup never reached the desktop lifetime.
        _desktop?.Shutdown();
    }

    /// <summary>Re/arms the global hotkey from the Quick Search settings.</summary>
    public void ApplyQuickSearch(bool enabled, string comboId)
    {
        // Null when quick search failed to start; the request is then ignored.
        if (_hotkey is null)
        {
            return;
        }

        if (enabled)
        {
            _hotkey.Enable(comboId);
        }
        else
        {
            _hotkey.Disable();
        }
    }

    /// <summary>Tray icon on/off: the background mode made visible.</summary>
    public void ApplyRunInBackground(bool enabled)
    {
        try
        {
            // The tray is only created when enabling. Disabling hides an existing tray and never
            // builds one.
            if (enabled)
            {
                EnsureTray();
            }
            if (_tray is not null)
            {
                _tray.IsVisible = enabled;
            }
            // Assigned only after the tray work succeeded; the catch below forces false instead.
            RunInBackground = enabled;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Tray icon failed; background mode is off for this session");
            RunInBackground = false;
        }
    }

    private void EnsureTray()
    {
        if (_tray is not null)
        {
            return;
        }

        var menu = new NativeMenu();
        menu.Items.Add(TrayItem("Open Sybevel", ShowMainWindow));
        menu.Items.Add(TrayItem("Quick search", ShowQuickSearch));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(TrayItem("Quit", QuitApplication));

        // The asset stream is disposed when the method ends, after the bitmap has been built from
        // it.
        using var icon = AssetLoader.Open(new Uri(TrayIconUri));
        var tray = new TrayIcon
        {
            Icon = new WindowIcon(new Avalonia.Media.Imaging.Bitmap(icon)),
            ToolTipText = "Sybevel",
            Menu = menu,
            IsVisible = false
        };
        tray.Clicked += (_, _) => ShowMainWindow();
        // Registers the icon with the application; without this it never appears.
        TrayIcon.SetIcons(this, new TrayIcons { tray });
        _tray = tray;
    }

    private static NativeMenuItem TrayItem(string header, Action onClick)
    {
        var item = new NativeMenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }

    private void StartBackgroundServices(AppStateService state)
    {
        // Creates and shows the tray when background mode is on.
        ApplyRunInBackground(RunInBackground);

        // One try covers every step, so a failure leaves all later steps unset: if the listener
        // throws, there is no Quick Search window and _hotkey stays null.
        try
        {
            // The mutex name comes from the data root, so only launches sharing that root signal
            // this instance. The callback is posted to the UI thread before touching the window.
            _showListener = SingleInstanceGuard.ListenForShow(
                SingleInstanceGuard.MutexNameFor(AppPaths.Root),
                () => Dispatcher.UIThread.Post(ShowMainWindow));

            var quickSearchVm = Program.Services.GetRequiredService<QuickSearchViewModel>();
            quickSearchVm.OpenInSybevelRequested += (_, handOver) => OpenInSybevel(handOver);
            _quickSearch = new QuickSearchWindow(quickSearchVm);

            _hotkey = Program.Services.GetRequiredService<GlobalHotkeyService>();
            // Toggles rather than always showing, so pressing the hotkey again hides the panel.
            _hotkey.Activated += (_, _) => Dispatcher.UIThread.Post(ToggleQuickSearch);

            var enabled = state.GetBoolSettingAsync("quick_search_enabled", true).GetAwaiter().GetResult();
            // Used when no hotkey has been saved.
            var hotkey = state.GetSettingAsync("quick_search_hotkey", "ctrl+shift+space").GetAwaiter().GetResult();
            ApplyQuickSearch(enabled, hotkey);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Quick search or the show listener failed to start");
        }
    }

    /// <summary>
    /// Attaches the updater and schedules its first check for when the application is idle;
    /// a timer keeps checking after that.
    /// </summary>
    private void StartUpdates()
    {
        try
        {
            var updates = Program.Services.GetRequiredService<UpdateLifecycle>();
            updates.Attach(QuitApplication);

            // Deferred to idle priority, so the first check waits until startup work has settled.
            Dispatcher.UIThread.Post(() => updates.StartAsync(), DispatcherPriority.ApplicationIdle);

            // The timer is held only by its own tick handler and is never stopped here.
            var timer = new DispatcherTimer { Interval = UpdateLifecycle.TickInterval };
            timer.Tick += (_, _) => updates.TickAsync();
            timer.Start();
            // Assigned last: if anything above throws, _updates stays null and every updater call
            // elsewhere is skipped.
            _updates = updates;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The updater failed to start");
        }
    }

    private void StopBackgroundServices()
    {
        // Only the listener field is cleared; the hotkey and tray fields keep their disposed
        // objects.
        _showListener?.Dispose();
        _showListener = null;
        _hotkey?.Dispose();
        _tray?.Dispose();
    }

    private void ToggleQuickSearch()
    {
        // Null when quick search failed to start.
        if (_quickSearch is null)
        {
            return;
        }
        Log.Information("Quick search toggle: visible={Visible}", _quickSearch.IsVisible);
        if (_quickSearch.IsVisible)
        {
            _quickSearch.Hide();
        }
        else
        {
            _quickSearch.ShowAtCursorScreen();
        }
    }

    private void OpenInSybevel(QuickSearchHandOver handOver)
    {
        // The window is always shown, even when the hand-over is not applied below.
        ShowMainWindow();

        var state = Program.Services.GetRequiredService<AppStateService>();
        // The query is carried over only from Settings or Search; on any other screen the main
        // window just comes forward.
        if (state.CurrentScreen is not (Screen.Settings or Screen.Search))
        {
            return;
        }

        // Navigate first, then set the scope, then replace the query; example: a hand-over while
        // on Settings ends on Search with the panel's scope and query.
        state.NavigateTo(Screen.Search);
        Program.Services.GetRequiredService<SearchScopeService>().Set(handOver.ScopePath, handOver.ScopeLabel);
        Program.Services.GetRequiredService<SearchViewModel>().ReplaceQuery(handOver.Query);
    }

    /// <summary>
    /// Compares case-insensitively, so "--BACKGROUND" matches; null args give false.
    /// </summary>
    private static bool HasArg(string[] args, string flag) =>
        args is not null && args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
}
