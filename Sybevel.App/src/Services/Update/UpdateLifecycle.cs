using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Services.Update;

/// <summary>
/// Wires the update flow to the application's own lifetime: the periodic check, the
/// start-up steps, the exit request the coordinator raises, and quitting while an
/// install-on-exit is armed.
/// </summary>
/// <remarks>
/// The shell supplies only what it alone can provide (how to quit, how to reach its UI
/// thread, its settings page); everything time-, file- and process-related stays in the
/// coordinator.
/// </remarks>
public sealed class UpdateLifecycle
{
    /// <summary>
    /// How often the periodic check asks; the coordinator's six-hour gate decides whether a
    /// check actually runs.
    /// </summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(30);

    private readonly UpdateCoordinator _coordinator;
    private readonly UpdatesSettingsViewModel _settings;
    /// <summary>
    /// Read once at construction. When false, TickAsync makes no check for the life of this object.
    /// </summary>
    private readonly bool _isConfigured;
    private readonly Action _cleanUpDownloads;
    private readonly Action<Action> _postToUi;
    private readonly ILogger _logger;
    /// <summary>
    /// Set from the session-ending notification and read in OnShutdown, which may run on another
    /// thread.
    /// </summary>
    private volatile bool _sessionEnding;

    public UpdateLifecycle(
        UpdateCoordinator coordinator,
        UpdatesSettingsViewModel settings,
        Action<Action> postToUi,
        ILogger<UpdateLifecycle> logger)
        : this(coordinator, settings, UpdateSignatureVerifier.IsConfigured,
               UpdateInstaller.CleanUpDownloads, postToUi, logger)
    {
    }

    internal UpdateLifecycle(
        UpdateCoordinator coordinator,
        UpdatesSettingsViewModel settings,
        bool isConfigured,
        Action cleanUpDownloads,
        Action<Action> postToUi,
        ILogger logger)
    {
        _coordinator = coordinator;
        _settings = settings;
        _isConfigured = isConfigured;
        _cleanUpDownloads = cleanUpDownloads;
        _postToUi = postToUi;
        _logger = logger;
    }

    /// <summary>
    /// The coordinator raises ExitForUpdateRequested only after its installer process has
    /// started; the shell then quits, routed to its UI thread.
    /// </summary>
    public void Attach(Action quitApp) =>
        _coordinator.ExitForUpdateRequested += (_, _) => _postToUi(quitApp);

    /// <summary>
    /// Runs after the application has started: sweeps leftover downloads, reads any
    /// "just installed" news, then makes the launch-time check. The windows appear first,
    /// so none of this is the thing someone is waiting on.
    /// </summary>
    public Task StartAsync() =>
        Task.Run(async () =>
        {
            // Files left behind by a run that never got as far as launching the installer.
            // Deleted unverified, which is correct here: verification exists to stop a wrong
            // file being run, and deleting nothing to install loses nothing.
            try
            {
                // Shares a try with the news step, so a failure in either is logged and the launch
                // check below still runs.
                _cleanUpDownloads();
                if (await _coordinator.TakeWhatsNewAsync().ConfigureAwait(false) is { } version)
                {
                    // StartAsync runs on the thread pool, so the view model is only touched
                    // through the UI thread.
                    _postToUi(() => _settings.ShowJustUpdated(version));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Update start-up step failed");
            }

            // No delay: the coordinator's six-hour gate already decides whether this check
            // is due.
            await TickAsync(atOpen: true).ConfigureAwait(false);
        });

    /// <summary>Called by the background timer; runs a check only when one is due.</summary>
    public Task TickAsync(bool atOpen = false) =>
        // Unconfigured, there is nothing a check could do, so none is made.
        _isConfigured switch
        {
            false => Task.CompletedTask,
            _ => Task.Run(async () =>
            {
                // Everything is caught so the timer's task never faults, whatever
                // RunScheduledCheckAsync lets through.
                try
                {
                    // atOpen lets a launch check run within the opening-check budget even
                    // when the schedule says none is due.
                    await _coordinator.RunScheduledCheckAsync(atOpen).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Background update check failed");
                }
            }),
        };

    /// <summary>
    /// The session is ending (Restart Manager / Windows shutdown), so an armed "On quit"
    /// must NOT run its installer now: the restart continues without the app, and the
    /// installer would start with nothing left to wait on, mid-restart.
    /// </summary>
    public void OnSessionEnding() => _sessionEnding = true;

    /// <summary>
    /// The ordinary way out: applies a queued install-on-exit, unless the session is ending.
    /// </summary>
    public void OnShutdown()
    {
        // Returns before touching the coordinator, so an armed install-on-exit is simply left
        // armed as the process ends.
        if (_sessionEnding)
        {
            _logger.LogInformation("Windows is ending the session; a queued update is not installed now.");
            return;
        }

        try
        {
            // The result is not needed here; the coordinator already logs whether the installer
            // started.
            _coordinator.RunPendingInstallOnExit();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Install on quit could not start");
        }
    }
}
