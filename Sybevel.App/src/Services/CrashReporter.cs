using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Sybevel.App.Services.Logging;
using Sybevel.App.Views;
using Sybevel.Engine;

namespace Sybevel.App.Services;

/// <summary>
/// Last-resort crash handling. Process-wide AppDomain/task hooks are installed by
/// InstallBackgroundHooks; the UI (window ownership) hook is wired via InstallUiHook.
/// </summary>
public static class CrashReporter
{
    private const int MaxCrashLogFiles = 20;

    /// <summary>
    /// Hooks fire on different threads (UI, the crashing thread, the finalizer for unobserved
    /// tasks), so file writes are serialized.
    /// </summary>
    private static readonly object IoLock = new();

    private static Func<Window?>? _ownerProvider;
    private static Action? _restartAction;

    /// <summary>True when this process is a keyword-only (no-model) session. Consumed
    /// by the support report.</summary>
    public static bool KeywordOnly { get; set; }

    /// <summary>Installs process-wide hooks at startup.</summary>
    public static void InstallBackgroundHooks()
    {
        // Each call adds another handler; call once per process or every crash is written twice.
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandled;
        TaskScheduler.UnobservedTaskException += OnUnobservedTask;
    }

    /// <summary>Installs the Avalonia dispatcher hook for a session and records the
    /// owner window provider and restart action used by the crash dialog.</summary>
    public static void InstallUiHook(Func<Window?> ownerProvider, Action restartAction)
    {
        _ownerProvider = ownerProvider;
        _restartAction = restartAction;
        // Same for this hook; a second call also replaces the owner provider and restart action.
        Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandled;
    }

    private static void OnDispatcherUnhandled(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the process alive so the dialog can offer a restart.
        e.Handled = true; // avoid a hard crash dialog straight away; dialog handles UX
        ShowCrashDialog(WriteCrashLog(e.Exception, "Dispatcher.UnhandledException"), e.Exception);
    }

    private static void OnDomainUnhandled(object? sender, UnhandledExceptionEventArgs e)
    {
        // Never show UI off the UI thread; just persist and let the process die.
        WriteCrashLog(e.ExceptionObject as Exception, "AppDomain.UnhandledException");
    }

    private static void OnUnobservedTask(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Never show UI for a task exception; just persist.
        WriteCrashLog(e.Exception, "TaskScheduler.UnobservedTaskException");
        // Marks the exception observed so the runtime does not escalate it further.
        e.SetObserved();
    }

    private static bool _handlingFatal;

    private static void ShowCrashDialog(string crashLogPath, Exception? ex)
    {
        // Only ever surface ONE window; a subsequent exception must not stack or hang.
        if (_handlingFatal) return;
        // Reset on window close, on the off-thread bail-out and on any failure while showing, so a
        // later crash can show a dialog again.
        _handlingFatal = true;

        try
        {
            // UI may be dead / not yet on the UI thread; in that case never try to show UI.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                _handlingFatal = false;
                return;
            }

            var detail = BuildDetailText(ex, crashLogPath);
            var window = new StartupErrorWindow(detail, _restartAction);
            window.Closed += (_, _) => _handlingFatal = false;

            var owner = _ownerProvider?.Invoke();
            // ShowDialog needs a loaded owner; otherwise the window opens non-modal.
            if (owner is { IsLoaded: true })
                window.ShowDialog(owner);
            else
                window.Show();
        }
        catch
        {
            _handlingFatal = false;
        }
    }

    /// <summary>
    /// Builds the detail text for a startup error (safe-mode window) and writes a
    /// crash log, so early-boot failures also leave a crash log.
    /// </summary>
    public static string ReportStartupFailure(Exception ex)
    {
        var path = WriteCrashLog(ex, "Startup");
        // The log is written first so its path can appear in the detail text.
        return BuildDetailText(ex, path);
    }

    private static string WriteCrashLog(Exception? ex, string source)
    {
        try
        {
            // Guarded separately so a failing logger never stops the crash file from being
            // written.
            Serilog.Log.Error(ex, "Crash captured ({Source})", source);
        }
        catch { }

        try
        {
            var json = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["schema"] = 1,
                ["kind"] = "crash",
                ["appVersion"] = AppVersion(),
                ["utc"] = DateTime.UtcNow.ToString("o"),
                ["os"] = RuntimeInformation.OSDescription,
                ["osVersion"] = Environment.OSVersion.VersionString,
                ["dotnet"] = RuntimeInformation.FrameworkDescription,
                ["arch"] = RuntimeInformation.ProcessArchitecture.ToString(),
                ["ramMB"] = TryGetRamMB(),
                ["keywordOnly"] = KeywordOnly,
                ["source"] = source,
                ["exception"] = SerializeException(ex)
            }, IndentedJson);

            // The name must keep matching "crash-*.log" or pruning never sees it.
            var fileName = $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.log";
            var fullPath = Path.Combine(AppPaths.LogsDirectory, fileName);

            lock (IoLock)
            {
                Directory.CreateDirectory(AppPaths.LogsDirectory);
                File.WriteAllText(fullPath, json);
            }

            // Pruning runs after the write, so the new file is among the 20 kept.
            PruneOldCrashLogs();
            return fullPath;
        }
        catch
        {
            // An empty path means no file was written; the support report then omits its "Full
            // report" line.
            return string.Empty;
        }
    }

    /// <summary>
    /// A short, plain-language header for the top of the clipboard copy that a user
    /// pastes into a support request. The full local log under logs\ keeps every detail.
    /// </summary>
    internal static string BuildDetailText(Exception? ex, string crashLogPath)
        => SupportReport(ex, AppVersion(), Environment.OSVersion.VersionString,
            DateTime.UtcNow, KeywordOnly, crashLogPath);

    /// <summary>
    /// The clipboard support report: version, OS, mode, and a redacted error
    /// summary. Pure and testable.
    /// </summary>
    internal static string SupportReport(Exception? ex, string version, string os,
        DateTime utc, bool keywordOnly, string crashLogPath)
    {
        var nl = Environment.NewLine;
        var sb = new StringBuilder();

        sb.Append("Sybevel ").Append(version).Append(nl);
        sb.Append("Windows ").Append(os).Append(nl);
        sb.Append("Time (UTC) ").Append(utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(nl);
        if (keywordOnly)
            sb.Append("Keyword-only mode").Append(nl);

        // Exception chain, redacted. Type + message only — no ExceptionData (can carry
        // arbitrary user context) and no inner-exception body beyond the chain.
        var depth = 0;
        // At most three exceptions: the error and two causes.
        for (Exception? e = ex; e is not null && depth < 3; e = e.InnerException, depth++)
        {
            sb.Append(nl).Append(depth == 0 ? "Error: " : "Cause: ")
              .Append(e.GetType().FullName).Append(": ")
              .Append(PathRedactor.ForThisBuild(e.Message));
        }

        if (ex is null)
            sb.Append(nl).Append("Error: (no detail available)");

        // A few top frames only; full stack lives in the local log.
        var frames = (ex?.StackTrace ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Frames of the outermost exception only.
        foreach (var frame in frames.Take(12))
            sb.Append(nl).Append("  ").Append(PathRedactor.ForThisBuild(frame));

        crashLogPath = PathRedactor.ForThisBuild(crashLogPath);
        if (!string.IsNullOrEmpty(crashLogPath))
            sb.Append(nl).Append(nl).Append("Full report: ").Append(crashLogPath);

        return sb.ToString();
    }

    internal static string ShortVersion()
    {
        try { return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown"; }
        catch { return "unknown"; }
    }

    private static string AppVersion()
    {
        try { return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"; }
        catch { return "unknown"; }
    }

    internal static readonly JsonSerializerOptions IndentedJson = new()
    {
        WriteIndented = true,
        // No HTML/angle-bracket escaping in the on-disk report: message text (paths, "<" in
        // generics) must stay readable in the local crash log a user attaches.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    internal static object? SerializeException(Exception? ex)
    {
        if (ex is null) return null;

        return new Dictionary<string, object?>
        {
            ["type"] = ex.GetType().FullName,
            ["message"] = PathRedactor.ForThisBuild(ex.Message),
            ["stack"] = PathRedactor.ForThisBuild(ex.StackTrace),
            ["inner"] = SerializeException(ex.InnerException)
        };
    }

    private static long? TryGetRamMB()
    {
        try
        {
            var bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // Bytes to whole MB: 17179869184 gives 16384. Zero or less gives null.
            return bytes > 0 ? bytes / 1024 / 1024 : null;
        }
        catch
        {
            return null;
        }
    }

    private static void PruneOldCrashLogs()
    {
        try
        {
            // Newest first by write time; everything past the first 20 is deleted.
            var files = Directory.GetFiles(AppPaths.LogsDirectory, "crash-*.log")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(MaxCrashLogFiles);

            foreach (var f in files)
            {
                // A locked or vanished file is skipped so the rest still get pruned.
                try { f.Delete(); } catch { }
            }
        }
        catch { }
    }
}
