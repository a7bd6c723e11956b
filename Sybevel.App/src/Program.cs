using System.Diagnostics;

using Avalonia;

using Serilog;
using Serilog.Extensions.Logging;

using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.App.Services.Logging;
using Sybevel.App.Services.Update;

using Sybevel.App.Services.Feedback;
using Sybevel.App.ViewModels;

using Microsoft.Extensions.Options;

using Sybevel.Engine;
using Sybevel.Engine.Embedding;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Licensing;
using Sybevel.Engine.Mime;
using Sybevel.Engine.Scanned;
using Sybevel.Engine.Scanned.Paddle;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;

using System.Runtime.InteropServices;

namespace Sybevel.App;

/// <summary>
/// Application entry points.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Holds the per-user single-instance mutex for the whole process
    /// lifetime — disposed when Main returns.
    /// </summary>
    static SingleInstanceGuard? s_instance;

    public static bool SkipSplash { get; set; }

    /// <summary>The default UI font family.</summary>
    internal const string UiFontFamily =
        "avares://Sybevel.App/Assets/Fonts#Atkinson Hyperlegible";

    /// <summary>
    /// Null until BuildServices returns; nothing may read it before then.
    /// </summary>
    public static IServiceProvider? Services { get; private set; } = null;

    /// <summary>
    /// Windows UI and COM features such as the clipboard and drag and drop need the main thread in
    /// a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The logger comes first so the single-instance check and service setup can log their
        // failures.
        Log.Logger = AppLogger.Create(AppPaths.LogsDirectory, PathRedactor.Enabled);

        // Installed before the single-instance check so errors from that point on are covered.
        CrashReporter.InstallBackgroundHooks();
        HardErrorPopups.Disable();

        try
        {
            // One instance per data root. A second launch asks the running
            // instance to show its window and exits; if that signal can't be
            // delivered it waits a few seconds for the mutex before giving up.
            var mutexName = SingleInstanceGuard.MutexNameFor(AppPaths.Root);
            s_instance = SingleInstanceGuard.TryAcquire(
                mutexName, TimeSpan.Zero);
            // If no running instance answers the signal, fall through and wait for the mutex
            // instead.
            if (s_instance is null
                && SingleInstanceGuard.SignalShow(mutexName))
            {
                Log.Information(
                    "Sybevel is already running on {Root}; asked it to " +
                    "show its window and exiting.", AppPaths.Root);
                return;
            }
            // Runs only when the first attempt failed and the signal could not be delivered. An
            // instance already held is never acquired twice.
            s_instance ??= SingleInstanceGuard.TryAcquire(
                mutexName, TimeSpan.FromSeconds(5));
            if (s_instance is null)
            {
                Log.Information(
                    "Sybevel is already running on {Root}; exiting.",
                    AppPaths.Root);
                return;
            }

            Services = BuildServices();

            // Resolving these two services here builds their singletons before the UI starts.
            Log.Information(
                "Sybevel starting — v{Version}, {Arch}, {Cores} core(s), unlocked={Unlocked}, keywordOnly={KeywordOnly}",
                typeof(Program).Assembly.GetName().Version,
                RuntimeInformation.ProcessArchitecture,
                Environment.ProcessorCount,
                Services.GetRequiredService<ILicenseState>().Current.IsProUnlocked,
                Services.GetRequiredService<Sybevel.Engine.Embedding.GatedEmbedder>().HasLoadFailed);

            // Blocks until the desktop lifetime ends, and the mutex stays held for all of that
            // time.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Fatal error during application startup");
            // Rethrow after logging so a startup failure still ends the process with an error. The
            // finally below still releases the mutex and flushes the log.
            throw;
        }
        finally
        {
            // Release the single-instance hold.
            s_instance?.Dispose();

            // Flush last so messages written while the guard is disposed are kept.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Restarts Sybevel in place — the "restart to finish" step an update
    /// needs.
    ///
    /// The successor is NOT spawned from here: this process still owns
    /// the single-instance mutex, so a successor started now would race
    /// the mutex and be told Sybevel is "already running" before exiting.
    /// Instead a detached cmd.exe watcher launches the new instance only
    /// once OUR PID is gone. If that watcher can't start, the app shuts
    /// down and starts its successor directly.
    /// </summary>
    public static void RestartApp(Action? shutdown = null)
    {
        bool relaunchScheduled = false;
        // Captured before shutdown runs, so both relaunch paths use the same arguments.
        string relaunchArguments = RelaunchArguments;
        string? path = Environment.ProcessPath;
        if (path is not null)
        {
            try
            {
                int pid = Environment.ProcessId;
                // UseShellExecute false together with CreateNoWindow keeps the watcher's console
                // window hidden.
                var watcher = new ProcessStartInfo("cmd.exe")
                {
                    // Poll ≤5 min for our exit, then relaunch — but bail
                    // rather than spawn into a second live instance if the
                    // process lingers past the loop. `start ... & exit`
                    // orphans the watcher's child past this process's exit.
                    Arguments =
                        $"/c \"for /l %i in (1,1,300) do (tasklist /fi \"PID eq {pid}\" 2>nul " +
                        $"| find \"{pid}\" >nul || (start \"\" /b \"{path}\" {relaunchArguments} & exit /b 0) & " +
                        $"timeout /t 1 /nobreak >nul)\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using Process? watch = Process.Start(watcher);
                // Disposing the Process object at the end of this block releases only its handle.
                // The watcher keeps running.
                relaunchScheduled = watch is not null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to schedule detached relaunch; will start directly after shutdown.");
            }
        }

        try
        {
            if (shutdown is not null)
            {
                // The caller's shutdown lets the UI close normally. The fallback in finally runs
                // after it returns or throws.
                shutdown();
            }
        }
        finally
        {
            // Start directly only when NO watcher was launched; a watcher
            // that gave up must not also trigger a relaunch here.
            if (!relaunchScheduled)
            {
                string? current = Environment.ProcessPath;
                if (current is not null)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(current, relaunchArguments)
                        {
                            UseShellExecute = true,
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Fallback relaunch of Sybevel failed; the app will stay closed.");
                    }
                }
            }
        }

        // Without a shutdown the process ends here, after the fallback: Environment.Exit skips
        // finally blocks still open on this thread.
        if (shutdown is null)
        {
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Both relaunch paths pass this. Because it is empty, the successor starts like a plain
    /// launch.
    /// </summary>
    private static string RelaunchArguments => "";

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Avalonia.Media.FontManagerOptions
            {
                DefaultFamilyName = UiFontFamily,
            })
            // Avalonia's own diagnostics go to trace, warnings and up.
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);

    internal static IServiceProvider BuildServices(IServiceCollection? services = null)
    {
        services ??= new ServiceCollection();

        // ----- Options -------------------------------------------------------
        var options = Options.Create(new SybevelOptions
        {
            // Performance-segment timings only for our own dev builds.
            WritePerfLog = BuildFlavor.IsDeveloperBuild,
        });
        services.AddSingleton(options);

        services.AddLogging(b =>
        {
            b.ClearProviders();
            // dispose: false because Main owns the static logger and flushes it in its finally.
            // Disposing the provider must not close it first.
            b.AddSerilog(Log.Logger, dispose: false);
        });

        // ----- Storage -------------------------------------------------------
        services.AddSingleton<ISqliteStore, SqliteStore>();

        // ----- Licensing -----------------------------------------------------
        services.AddSingleton<IClock, SystemClock>();

        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<ISecretProtector, Sybevel.App.Services.Licensing.DpapiSecretProtector>();
            services.AddSingleton<IHardwareIdProvider, Sybevel.App.Services.Licensing.WindowsHardwareIdProvider>();
        }
        else
        {
            // Other platforms: no secret protection or hardware id yet.
            services.AddSingleton<ISecretProtector, NullSecretProtector>();
            services.AddSingleton<IHardwareIdProvider, EmptyHardwareIdProvider>();
        }

        var verifier = CreateTokenVerifier();
        services.AddSingleton(verifier);

        services.AddSingleton<ILicenseStore, LicenseStore>();
        // The version is sent as "0" when the assembly carries none.
        services.AddSingleton<ILicenseValidator>(sp =>
            new HttpLicenseValidator(
                HttpLicenseValidator.CreateClient(KeyServerOverride()),
                typeof(Program).Assembly.GetName().Version?.ToString()
                    ?? "0",
                sp.GetRequiredService<ILogger<HttpLicenseValidator>>()));

        // Gets its own client from the same factory, pointed at the same key server as the licence
        // validator.
        services.AddSingleton<IFeedbackSender>(sp => new HttpFeedbackSender(
            client: HttpLicenseValidator.CreateClient(KeyServerOverride()),
            store: sp.GetRequiredService<ILicenseStore>(),
            appVersion: AboutSettingsViewModel.Version(),
            logger: sp.GetRequiredService<ILogger<HttpFeedbackSender>>()));

        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ILicenseState, LicenseState>();

        services.AddSingleton<Sybevel.App.Services.IDemoFolderService,
            Sybevel.App.Services.DemoFolderService>();
        services.AddSingleton<Sybevel.App.Services.IStartupRegistration,
            Sybevel.App.Services.StartupRegistration>();
        services.AddSingleton<Sybevel.App.Services.IBackgroundMode,
            Sybevel.App.Services.AppBackgroundMode>();
        services.AddSingleton<Sybevel.App.Services.QuickSearch.GlobalHotkeyService>();
        // Resolve through the concrete registration so the hotkey service and this interface share
        // one instance. Mapping the interface straight to the type would build a second, separate
        // service.
        services.AddSingleton<Sybevel.App.Services.QuickSearch.IQuickSearchHotkey>(
            sp => sp.GetRequiredService<Sybevel.App.Services.QuickSearch.GlobalHotkeyService>());

        // ----- Embedding + Search (gated on local Pro status) ---------------
        RegisterEmbeddingAndSearch(services, options);

        // ----- Indexing ------------------------------------------------------
        services.AddSingleton<IMimeTypeResolver, MimeTypeResolver>();

        // All parsers share one service type. An IEnumerable<IFileParser> yields them in this
        // order, while resolving a single IFileParser yields only the last one registered,
        // ImageParser.
        services.AddSingleton<IFileParser, PdfParser>();
        services.AddSingleton<IFileParser, DocxParser>();
        services.AddSingleton<IFileParser, DocParser>();
        services.AddSingleton<IFileParser, XlsxParser>();
        services.AddSingleton<IFileParser, PptxParser>();
        services.AddSingleton<IFileParser, MarkdownParser>();
        services.AddSingleton<IFileParser, PlainTextParser>();
        services.AddSingleton<IFileParser, ImageParser>();
        services.AddSingleton<ParserDispatcher>();

        services.AddSingleton<IFileWalker, FileWalker>();

        // Recorded parser failures.
        services.AddSingleton<ScanIssueLog>();

        services.AddSingleton<Sybevel.Engine.Indexing.IStartupCatchUp, Sybevel.Engine.Indexing.StartupCatchUp>();
        services.AddSingleton<IIndexService, IndexService>();

        // ----- Library reads -------------------------------------------------
        services.AddSingleton<ILibraryQueries, LibraryQueries>();

        // ----- Background index queue ---------------------------------------
        // Posts actions from worker threads back to the UI thread.
        services.AddSingleton<Action<Action>>(_ => action =>
            Avalonia.Threading.Dispatcher.UIThread.Post(action));
        services.AddSingleton<IndexQueueService>();
        // Both interfaces forward to the one IndexQueueService singleton, so suppression acts on
        // the same queue that does the work.
        services.AddSingleton<IIndexQueueService>(
            sp => sp.GetRequiredService<IndexQueueService>());
        services.AddSingleton<IIndexQueueSuppression>(
            sp => sp.GetRequiredService<IndexQueueService>());
        services.AddSingleton<FolderWatcherService>();

        // ----- Scanned-PDF text layer ---------------------------------------
        services.AddSingleton<IScannedTextStore, ScannedTextStore>();
        // Two sources under one service type; an IEnumerable lists the PDF page source before the
        // picture file source.
        services.AddSingleton<IPageImageSource, Sybevel.App.Services.Scanned.PdfPageImageSource>();
        services.AddSingleton<IPageImageSource, Sybevel.App.Services.Scanned.PictureFileSource>();
        services.AddSingleton<ITextRecognizerFactory, PaddleRecognizerFactory>();
        services.AddSingleton<IScannedPagePass, ScannedPagePass>();
        // The factory hands the scheduler a busy check that resolves IndexingActivity again on
        // every call rather than once.
        services.AddSingleton<ScannedPageScheduler>(CreateScannedPageScheduler);
        // Reading status comes from the same scheduler singleton.
        services.AddSingleton<IScannedReadingStatus>(
            sp => sp.GetRequiredService<Sybevel.Engine.Scanned.ScannedPageScheduler>());

        // ----- Application state (UI shell + theme) -------------------------
        services.AddSingleton<IndexingActivity>();
        services.AddSingleton<IBM25Search, BM25Search>();
        services.AddSingleton<ISearchService, SearchService>();
        services.AddSingleton<AppStateService>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<ReactionsPreference>();

        services.AddSingleton<FileLauncher>();
        services.AddSingleton<Sybevel.App.Services.Thumbnails.IThumbnailService,
                              Sybevel.App.Services.Thumbnails.ShellThumbnailService>();
        services.AddSingleton<Sybevel.App.Services.Thumbnails.IPdfPageRenderer,
                              Sybevel.App.Services.Thumbnails.PdfPageRenderer>();
        services.AddSingleton<Sybevel.App.Services.Thumbnails.IPreviewService,
                              Sybevel.App.Services.Thumbnails.PreviewService>();
        services.AddSingleton<SearchScopeService>();

        services.AddSingleton<FolderTreeService>();
        services.AddSingleton<FolderActions>();

        // ----- Self-update ---------------------------------------------------
        services.AddSingleton<Sybevel.App.Services.Update.IUpdateSettingsStore,
            Sybevel.App.Services.Update.AppStateUpdateSettings>();
        services.AddSingleton<Sybevel.App.Services.Update.IUpdateSource,
            Sybevel.App.Services.Update.ManifestUpdateSource>();
        services.AddSingleton<Sybevel.App.Services.Update.IUpdateInstaller,
            Sybevel.App.Services.Update.UpdateInstaller>();
        services.AddSingleton(sp =>
        {
            var activity = sp.GetRequiredService<IndexingActivity>();
            // The busy check captures the IndexingActivity resolved once, when the coordinator is
            // built.
            return new UpdateCoordinator(
                sp.GetRequiredService<Sybevel.App.Services.Update.IUpdateSource>(),
                sp.GetRequiredService<Sybevel.App.Services.Update.IUpdateInstaller>(),
                sp.GetRequiredService<Sybevel.App.Services.Update.IUpdateSettingsStore>(),
                () => activity.IsBusy, // no check while the app is busy
                sp.GetRequiredService<ILogger<UpdateCoordinator>>());
        });
        services.AddSingleton<Sybevel.App.Services.Update.UpdateLifecycle>();

        // ----- ViewModels ----------------------------------------------------
        services.AddTransient<MainWindowViewModel>();
        // Transient view models give each window or dialog a fresh instance. The singletons keep
        // their state across opens.
        services.AddTransient<OnboardingViewModel>();
        services.AddSingleton(sp =>
        {
            var launcher = sp.GetRequiredService<FileLauncher>();
            var license = sp.GetRequiredService<ILicenseState>();
            return new SearchViewModel(
                sp.GetRequiredService<ISearchService>(),
                sp.GetRequiredService<SearchScopeService>(),
                sp.GetRequiredService<FolderTreeService>(),
                sp.GetRequiredService<Sybevel.App.Services.Thumbnails.IPreviewService>(),
                launcher.TryOpen, launcher.RevealInShell, ClipboardText.SetAsync,
                sp.GetRequiredService<ILogger<SearchViewModel>>(),
                SearchViewModel.DefaultDebounce, SearchViewModel.DefaultLookHold, SearchViewModel.DefaultDoneHold,
                () => license.Current.IsProUnlocked,
                sp.GetRequiredService<Sybevel.App.Services.IDemoFolderService>().FolderPath,
                sp.GetRequiredService<AppStateService>());
        });
        services.AddSingleton<SettingsViewModel>();
        services.AddTransient<KeyEntryViewModel>();
        services.AddSingleton<GeneralSettingsViewModel>();
        services.AddSingleton<FoldersSettingsViewModel>();
        services.AddSingleton<AboutSettingsViewModel>();
        // Singleton: the field values outlive view open/close.
        services.AddSingleton<FeedbackViewModel>();

        // Improve report: facts about this machine and the index.
        services.AddSingleton<Sybevel.App.Services.ImproveReport.IPcFacts,
            Sybevel.App.Services.ImproveReport.WindowsPcFacts>();
        // Reads logs from the same directory the logger in Main writes to.
        services.AddSingleton<IProblemDetailsSource>(sp => new ProblemDetailsSource(
            library: sp.GetRequiredService<ILibraryQueries>(),
            license: sp.GetRequiredService<ILicenseState>(),
            scanned: sp.GetRequiredService<IScannedReadingStatus>(),
            pc: sp.GetRequiredService<Sybevel.App.Services.ImproveReport.IPcFacts>(),
            logsDirectory: Sybevel.Engine.AppPaths.LogsDirectory,
            log: sp.GetRequiredService<ILogger<ProblemDetailsSource>>()));
        services.AddSingleton<UpdatesSettingsViewModel>();
        services.AddSingleton<AdvancedSettingsViewModel>();
        services.AddSingleton<FolderRailViewModel>();
        services.AddSingleton<StatusBarViewModel>();
        services.AddTransient<ActivationViewModel>();
        // Quick Search window (the palette) — transient, one per open.
        services.AddTransient<QuickSearchViewModel>();

        var provider = services.BuildServiceProvider();
        // Runs synchronously before the UI exists, so the first window already sees the stored
        // licence. Any failure is logged and swallowed, leaving the app on keyword search. A
        // schema failure also skips the licence read.
        LoadLicenseAtStartup(provider);
        return provider;
    }

    /// <summary>
    /// Builds the scanned-page scheduler; it is told the app is busy
    /// whenever indexing or searching is under way.
    /// </summary>
    internal static ScannedPageScheduler CreateScannedPageScheduler(IServiceProvider sp)
        => ActivatorUtilities.CreateInstance<ScannedPageScheduler>(sp,
            new Func<bool>(() => sp.GetRequiredService<IndexingActivity>().IsBusy));

    private static ActivationTokenVerifier CreateTokenVerifier()
    {
        return new ActivationTokenVerifier();
    }

    /// <summary>
    /// Key-server URL override from <see cref="HttpLicenseValidator.ServerUrlVariable"/>, or null for
    /// the production key server.
    /// </summary>
    static string? KeyServerOverride()
    {
        return Environment.GetEnvironmentVariable(HttpLicenseValidator.ServerUrlVariable);
    }

    private static void LoadLicenseAtStartup(IServiceProvider provider)
    {
        // Bring the schema up to date, read the licence, and for a licensed
        // user touch the embedder so its model starts loading.
        try
        {
            provider.GetRequiredService<ISqliteStore>().EnsureSchemaUpToDateAsync().GetAwaiter().GetResult();
            var state = provider.GetRequiredService<ILicenseState>().RefreshAsync().GetAwaiter().GetResult();
            if (state.IsProUnlocked)
                _ = Task.Run(() => provider.GetRequiredService<Sybevel.Engine.Embedding.GatedEmbedder>().IsAvailable);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reading the licence at startup failed — starting on keyword search.");
        }
    }

    // ---------- Embedding + Search registration ---------------------------

    private static void RegisterEmbeddingAndSearch(
        IServiceCollection services,
        IOptions<SybevelOptions> options)
    {
        // GatedEmbedder wraps the ONNX embedder: it is created through a
        // factory, and access is gated on the licence state.
        services.AddSingleton(sp =>
            new GatedEmbedder(
                license: sp.GetRequiredService<ILicenseState>(),
                load: () => TryCreateEmbedder(options)));

        // IBulkEmbedder resolves to the gated wrapper.
        services.AddSingleton<IBulkEmbedder>(sp =>
            sp.GetRequiredService<Sybevel.Engine.Embedding.GatedEmbedder>());

        // IEmbeddingGenerator is Microsoft.Extensions.AI's spec — surfaces
        // the same gated wrapper.
        services.AddSingleton<IEmbeddingGenerator<string, Embedding<float>>>(
            sp => sp.GetRequiredService<Sybevel.Engine.Embedding.GatedEmbedder>());

        services.AddSingleton<DenseSearch>();
        // Dense search takes IBulkEmbedder, which is the GatedEmbedder, so it follows the same
        // licence gate.
        services.AddSingleton<IDenseSearch>(sp =>
            new GatedDenseSearch(
                sp.GetRequiredService<IBulkEmbedder>(),
                sp.GetRequiredService<DenseSearch>()));
    }

    /// <summary>
    /// Used by the GatedEmbedder factory with the same options instance registered in
    /// BuildServices, so the embedder sees the same settings as the rest of the app.
    /// </summary>
    private static OnnxEmbedder? TryCreateEmbedder(IOptions<SybevelOptions> options)
    {
        try
        {
            // This runs outside the container, so it builds its own logger factory over the same
            // Serilog logger, again without taking ownership of it.
            var loggerFactory = LoggerFactory.Create(b => b.AddSerilog(Log.Logger, dispose: false));
            var embedder = new OnnxEmbedder(options, loggerFactory.CreateLogger<OnnxEmbedder>());

            // Force model load now with a warm-up embedding.
            embedder.EmbedSync(WarmupProbe);

            // Reached only when the warm-up embedding succeeded. A model that cannot load throws
            // above and never reaches the gated wrapper, so the failure shows up once at creation
            // rather than on the first search.
            return embedder;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Semantic embedder unavailable on this host — falling back to keyword-only search");
            // Returning null instead of throwing leaves the gated wrapper without an embedder, so
            // search stays keyword-only for this process.
            CrashReporter.KeywordOnly = true;
            return null;
        }
    }

    private static readonly string[] WarmupProbe = new[] { "warmup" };

    // ---------- Null/empty fallbacks for non-Windows ---------------------

    private sealed class NullSecretProtector : ISecretProtector
    {
        /// <summary>
        /// Both directions return null, so callers never get protected bytes back on these
        /// platforms.
        /// </summary>
        public byte[]? Protect(byte[] plaintext, SecretScope scope = SecretScope.CurrentUser) => null;
        public byte[]? Unprotect(byte[] ciphertext, SecretScope scope = SecretScope.CurrentUser) => null;
    }

    private sealed class EmptyHardwareIdProvider : IHardwareIdProvider
    {
        /// <summary>
        /// An empty id and no components on every non-Windows host.
        /// </summary>
        public string GetHardwareId() => "";
        public IReadOnlyList<string> GetHardwareComponents() => Array.Empty<string>();
    }
}
