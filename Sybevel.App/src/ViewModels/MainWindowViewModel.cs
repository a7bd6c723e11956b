using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Scanned;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;
using Sybevel.Engine.Licensing;

namespace Sybevel.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    internal static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromHours(1);

    private readonly IServiceProvider _services;
    private readonly AppStateService _state;
    private readonly ThemeService _theme;
    private readonly FolderWatcherService _watcher;
    private readonly ISqliteStore _store;
    private readonly IIndexService _indexService;
    private readonly IIndexQueueService _queue;
    private readonly IStartupCatchUp _catchUp;
    private readonly FolderTreeService _folderTree;
    private readonly IndexingActivity _activity;
    private readonly ILicenseState _license;
    /// <summary>
    /// Marshals a callback onto the UI thread; used for licence changes, which may be raised from
    /// any thread.
    /// </summary>
    private readonly Action<Action> _postToUi;
    private readonly ILogger<MainWindowViewModel> _logger;

    // Last seen Pro state, so a fresh unlock is acted on exactly once.
    private bool _unlocked;
    // Guards the one-shot relight that runs when the queue next empties
    // after an unlock.
    private bool _relightWhenQueueEmpties;

    // Interlocks the fallback warm-up so only one runs at a time (warming never delays startup).
    private int _warming;

    [ObservableProperty] private bool _keywordOnly;

    // Trial / buy banner beneath the header. ShowLicenseBanner derives from
    // the text so a non-trial Ready snapshot (empty text) reads as no
    // banner and the UI just flips visibility.
    public bool ShowLicenseBanner => BannerVisible(LicenseBannerText, CurrentViewModel);

    /// <summary>
    /// Empty text always hides the banner. A null current view model does not hide it.
    /// </summary>
    internal static bool BannerVisible(string text, object? current)
    {
        // The welcome's own header is the trial legend's context, so the
        // banner stays out of onboarding even while the trial is still going.
        return text.Length > 0 && current is not OnboardingViewModel;
    }

    [ObservableProperty] private string _licenseBannerText = "";

    /// <summary>
    /// ShowLicenseBanner is computed, so it has to be re-raised when its text input changes; the
    /// CurrentViewModel input is handled in OnScreenChanged.
    /// </summary>
    partial void OnLicenseBannerTextChanged(string value) =>
        OnPropertyChanged(nameof(ShowLicenseBanner));

    [ObservableProperty] private bool _licenseBannerIsTrial;

    // Italic status under the Buy button: a failed browser launch.
    [ObservableProperty] private string _buyStatus = "";

    [ObservableProperty] private ObservableObject? _currentViewModel;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenSettingsCommand))]
    private bool _canOpenSettings;

    [ObservableProperty] private bool _isSettingsOpen;

    // The rail toggle only makes sense on the Search shell (where the rail
    // exists); gating its command on this flag keeps it a no-op elsewhere.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleRailCommand))]
    private bool _showRail;

    // The status bar rides the Search/Settings shell but is kept off the
    // Onboarding welcome screen, where there is no app chrome to speak of.
    [ObservableProperty] private bool _showStatusBar;

    // The bottom-left toggle's destination theme self-heals from changes that
    // didn't come from this button (OS theme tracking flips the ThemeService),
    // so the handler below keeps this in step with ThemeService.ThemeChanged.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThemeToggleName))]
    private bool _isDarkTheme;

    public string ThemeToggleName => IsDarkTheme ? "Switch to light theme" : "Switch to dark theme";

    public FolderRailViewModel Rail { get; }

    public UpdatesSettingsViewModel Updates { get; }

    public StatusBarViewModel StatusBar { get; }

    public MainWindowViewModel(
        IServiceProvider services,
        AppStateService state,
        ThemeService theme,
        FolderWatcherService watcher,
        ISqliteStore store,
        IIndexService indexService,
        IIndexQueueService queue,
        IStartupCatchUp catchUp,
        FolderTreeService folderTree,
        FolderRailViewModel rail,
        StatusBarViewModel statusBar,
        IndexingActivity activity,
        ILicenseState license,
        UpdatesSettingsViewModel updates,
        Action<Action> postToUi,
        ILogger<MainWindowViewModel> logger)
    {
        Updates = updates;
        _services = services;
        _state = state;
        _theme = theme;
        _watcher = watcher;
        _store = store;
        _indexService = indexService;
        _queue = queue;
        _catchUp = catchUp;
        _folderTree = folderTree;
        Rail = rail;
        StatusBar = statusBar;
        _activity = activity;
        _license = license;
        _postToUi = postToUi;
        _logger = logger;

        _state.ScreenChanged += OnScreenChanged;
        _theme.ThemeChanged += OnThemeChanged;
        _state.FoldersChanged += OnFoldersChanged;
        _queue.QueueEmptied += OnQueueEmptied;

        // The backing field is set directly, so no change notification is raised; nothing can be
        // subscribed yet during construction.
        _isDarkTheme = _theme.IsDark;

        // Seed the banner immediately. The refund recheck runs in
        // InitializeAsync (below), after the first screen is chosen, so
        // opening the app never queues behind a slow licence-server call.
        _unlocked = _license.Current.IsProUnlocked;
        // Seeding _unlocked from the current snapshot means a licence that is already Pro at
        // launch is not treated as a fresh unlock by the first Changed event.
        ShowLicense(_license.Current);

        // Live counter: when the snapshot changes, repaint on the UI thread.
        _license.Changed += (_, _) => _postToUi(OnLicenseChanged);
    }

    /// <summary>
    /// Runs through _postToUi, so the banner properties are set on the UI thread. Only a
    /// locked-to-unlocked step triggers a relight; a step back to locked just resets _unlocked, so
    /// a later unlock counts again.
    /// </summary>
    private void OnLicenseChanged()
    {
        var snapshot = _license.Current;
        ShowLicense(snapshot);
        var wasUnlocked = _unlocked;
        _unlocked = snapshot.IsProUnlocked;
        // A fresh unlock arrives as a backlog to drain: relight it in the
        // background now, and once more when the queue next empties.
        if (_unlocked && !wasUnlocked)
        {
            // The flag is set before the relight so that if a drain is already running and this
            // relight is skipped, the pass on the next queue-empty still drains what the unlock
            // added.
            _relightWhenQueueEmpties = true;
            RelightInBackground();
        }
    }

    private void ShowLicense(LicenseSnapshot snapshot)
    {
        LicenseBannerText = Services.Licensing.LicenseLabels.BannerText(snapshot);
        LicenseBannerIsTrial = snapshot.Tier == LicenseTier.Trial;
    }

    // Recheck the licence against the server. Fire and forget off the UI thread.
    public void RefreshLicense(bool atOpen = false) =>
        Task.Run(() => RefreshLicenseAsync(atOpen));

    /// <summary>
    /// The two steps are tried separately, so a failed refund check still re-reads the licence.
    /// Every exception is logged here, so the task started by RefreshLicense never faults.
    /// </summary>
    internal async Task RefreshLicenseAsync(bool atOpen = false)
    {
        try { await _services.GetRequiredService<ILicenseService>().RefundCheckAsync(atOpen).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning(ex, "Licence refund recheck failed"); }

        // Read the (possibly just reverted) licence and repaint.
        try { await _license.RefreshAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not re-read the licence"); }
    }

    // Drain the embed backlog in the background; only one drain runs at a time.
    private void RelightInBackground()
    {
        // A false result means a drain is already running; this call is dropped rather than queued
        // behind it.
        if (!_activity.TryBeginBacklog())
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                await _indexService.EmbedBacklogAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Embed-backlog (post-activation re-light) failed");
            }
            finally
            {
                // Released in finally so a failed drain does not block every later relight.
                _activity.EndBacklog();
            }
        });
    }

    // Open the store page, with a status line that says when it failed.
    [RelayCommand]
    private void BuySybevel()
    {
        try
        {
            // A false result and an exception show the same status; a successful launch clears a
            // message left by an earlier failure.
            if (_services.GetRequiredService<FileLauncher>().TryOpen("https://shop.example/buy"))
            {
                BuyStatus = "";
            }
            else
            {
                _logger.LogWarning("Buy page launch did not start for {Url}", "https://shop.example/buy");
                BuyStatus = "Could not open your browser. Visit shop.example to buy Sybevel.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open the buy page");
            BuyStatus = "Could not open your browser. Visit shop.example to buy Sybevel.";
        }
    }

    // Best-effort: keep the app navigable if the onboarding re-render faults.
    // The user can always get back to Search via Settings.
    public void NavigateToSearchFallback()
    {
        try
        {
            _state.NavigateTo(Screen.Search);
        }
        catch
        {
            // ignore - nothing more we can do here
        }
    }

    /// <summary>
    /// An exception from schema update or recovery is not caught here and reaches the caller before
    /// any screen is chosen. The await resumes on the captured context, so the navigation that
    /// follows runs on the caller's thread.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Store preparation and recovery run off the UI thread, so the first
        // screen is not held up by them.
        var firstRun = await Task.Run(async () =>
        {
            await _store.EnsureSchemaUpToDateAsync().ConfigureAwait(false);
            await _indexService.RecoverCrashedJobsAsync().ConfigureAwait(false);
            await _queue.RecoverOnStartupAsync().ConfigureAwait(false);
            var isFirstRun = await _state.IsFirstRunAsync().ConfigureAwait(false);
            if (!isFirstRun)
            {
                // Re-import whatever the previous run had Queued (see
                // ResumePendingAsync). A first run has nothing: its queue
                // is only ever filled by the folders the user picks.
                await ResumePendingFoldersAsync().ConfigureAwait(false);
            }
            return isFirstRun;
        }).ConfigureAwait(true);

        // Pick the screen: Onboarding on a first run, Search otherwise.
        _folderTree.RefreshAsync();
        // Neither the tree refresh nor the rail load is awaited, so the first screen is chosen
        // without waiting for them.
        Rail.InitializeAsync();
        _state.NavigateTo(firstRun ? Screen.Onboarding : Screen.Search);

        // A returning user already has an index: warm the search path and
        // embed whatever the previous run left unconverted. A first run's
        // queue is still empty until the user picks folders.
        if (!firstRun)
        {
            WarmSearchInBackground("startup");
            RelightInBackground();
        }

        // Confirm the licence against the server, detached from startup.
        RefreshLicense(atOpen: true);

        // Start the folder watcher and, on a returning run, look for changes
        // made while the app was closed, all in the background.
        var scannedScheduler = _services.GetRequiredService<ScannedPageScheduler>();
        // A watcher start failure is logged and does not stop the catch-up. On a first run the
        // early return also skips the Nudge below.
        _ = Task.Run(async () =>
        {
            try
            {
                var paths = await _state.GetIndexedFoldersAsync().ConfigureAwait(false);
                await _watcher.StartAsync(paths).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start folder watcher");
            }

            if (firstRun)
            {
                // Nothing is indexed yet, so there is nothing to have missed.
                return;
            }

            try
            {
                var queued = await _catchUp.RunAsync().ConfigureAwait(false);
                // The tree is refreshed only when the catch-up actually queued something.
                if (queued > 0)
                {
                    _folderTree.RefreshAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Startup check for changes failed");
            }

            // Reached whether or not the catch-up succeeded.
            scannedScheduler.Nudge();
        });
    }

    private async Task ResumePendingFoldersAsync()
    {
        try
        {
            await _queue.ResumePendingAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not re-queue folders left pending");
        }
    }

    private void OnScreenChanged(object? sender, Screen screen)
    {
        // An unlisted screen leaves no current view model, and the banner can then show if its
        // text is non-empty.
        CurrentViewModel = screen switch
        {
            Screen.Onboarding => _services.GetRequiredService<OnboardingViewModel>(),
            Screen.Search => _services.GetRequiredService<SearchViewModel>(),
            Screen.Settings => _services.GetRequiredService<SettingsViewModel>(),
            _ => null,
        };
        CanOpenSettings = CanOpenSettingsOn(screen);
        IsSettingsOpen = screen == Screen.Settings;
        ShowRail = screen == Screen.Search;
        // The status bar shows on exactly the screens where settings can be opened.
        ShowStatusBar = CanOpenSettingsOn(screen);
        // The banner hides on Onboarding, so re-evaluate it on every screen change.
        OnPropertyChanged(nameof(ShowLicenseBanner));
    }

    internal static bool CanOpenSettingsOn(Screen screen) =>
        screen is Screen.Search or Screen.Settings;

    // One gear: closed settings opens; open settings closes back to Search.
    internal static Screen GearTarget(Screen current) =>
        current == Screen.Settings ? Screen.Search : Screen.Settings;

    [RelayCommand(CanExecute = nameof(CanOpenSettings))]
    private void OpenSettings()
    {
        // With CanExecute gated on CanOpenSettings, the gear never fires on Onboarding; on
        // Settings it goes back to Search.
        _state.NavigateTo(GearTarget(_state.CurrentScreen));
    }

    [RelayCommand]
    private void CloseSettings()
    {
        // Does nothing unless Settings is showing, so it never navigates away from Onboarding.
        if (_state.CurrentScreen == Screen.Settings)
        {
            _state.NavigateTo(Screen.Search);
        }
    }

    [RelayCommand(CanExecute = nameof(ShowRail))]
    private Task ToggleRailAsync() => Rail.ToggleCommand.ExecuteAsync(null);

    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        try
        {
            await _theme.ToggleAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Theme toggle failed");
        }
    }

    /// <summary>
    /// Any variant other than Dark, including Default, counts as light.
    /// </summary>
    private void OnThemeChanged(object? sender, Avalonia.Styling.ThemeVariant variant) =>
        IsDarkTheme = variant == Avalonia.Styling.ThemeVariant.Dark;

    private void OnFoldersChanged(object? sender, EventArgs e)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var paths = await _state.GetIndexedFoldersAsync().ConfigureAwait(false);
                await _watcher.RefreshAsync(paths).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to refresh folder watcher");
            }
        });
    }

    private void OnQueueEmptied(object? sender, QueueCompletion completion)
    {
        // Runs on every queue-empty; if a warm-up is already in flight this one is dropped.
        WarmSearchInBackground("post-index");
        // The one-shot post-activation relight: the queue just cleared
        // after an unlock, so the backlog can be drained now.
        if (!_relightWhenQueueEmpties)
        {
            return;
        }
        // Cleared before relighting, so only the first queue-empty after an unlock relights, even
        // when RelightInBackground then finds a drain running and does nothing.
        _relightWhenQueueEmpties = false;
        RelightInBackground();
    }

    /// <summary>
    /// CompareExchange moves _warming from 0 to 1 for the winning caller; a call made while a
    /// warm-up runs is dropped, not queued. The finally resets it to 0 even when the query throws.
    /// </summary>
    private void WarmSearchInBackground(string reason)
    {
        // Single-flight: only one warm-up runs at a time.
        if (Interlocked.CompareExchange(ref _warming, 1, 0) != 0)
        {
            return;
        }

        // Run a throwaway query so the first real query does not pay the
        // engine's start-up cost.
        Task.Run(async () =>
        {
            try
            {
                // The results are discarded; only the side effect of running a query matters.
                await _services.GetRequiredService<ISearchService>()
                    .SearchAsync("warmup", 5, null).ConfigureAwait(false);
                _logger.LogDebug("Search path warmed ({Reason})", reason);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Search warmup failed (non-fatal)");
            }
            finally
            {
                Interlocked.Exchange(ref _warming, 0);
            }
        });
    }
}
