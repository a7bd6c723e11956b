using Microsoft.Extensions.Logging;
using Sybevel.Engine;

namespace Sybevel.App.Services.Update;

/// <summary>
/// Runs the update flow: schedules checks, fetches and verifies the installer, and starts it
/// on the user's say-so or at quit. Pure logic — the HTTP, the verification and the process
/// start are behind the source and installer interfaces, and time is injected, so every rule
/// here is testable.
/// </summary>
public sealed class UpdateCoordinator
{
    /// <summary>The gap between checks; the first one after it has passed is due.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>A paused install waiting for indexing to finish rechecks this often.</summary>
    private static readonly TimeSpan DefaultIdlePoll = TimeSpan.FromSeconds(5);

    private readonly IUpdateSource _source;
    private readonly IUpdateInstaller _installer;
    private readonly IUpdateSettingsStore _settings;
    private readonly Func<bool> _isIndexingBusy;
    private readonly TimeProvider _clock;
    private readonly Version _current;
    private readonly TimeSpan _idlePoll;
    private readonly ILogger _logger;

    private int _busy;
    private UpdateInfo? _available;
    private UpdateInfo? _readyInfo;
    private string? _readyPath;
    private volatile bool _installOnExit;

    public UpdateCoordinator(
        IUpdateSource source,
        IUpdateInstaller installer,
        IUpdateSettingsStore settings,
        Func<bool> isIndexingBusy,
        ILogger<UpdateCoordinator> logger)
        : this(source, installer, settings, isIndexingBusy, TimeProvider.System, UpdateVersions.Current, DefaultIdlePoll, logger)
    {
    }

    /// <summary>Where the flow stands; the view model mirrors this onto the page.</summary>
    public UpdateState State { get; private set; } = new UpdateState.Idle();

    internal UpdateCoordinator(
        IUpdateSource source,
        IUpdateInstaller installer,
        IUpdateSettingsStore settings,
        Func<bool> isIndexingBusy,
        TimeProvider clock,
        Version current,
        TimeSpan idlePoll,
        ILogger logger)
    {
        _source = source;
        _installer = installer;
        _settings = settings;
        _isIndexingBusy = isIndexingBusy;
        _clock = clock;
        _current = UpdateVersions.Normalize(current);
        _idlePoll = idlePoll;
        _logger = logger;
    }

    /// <summary>
    /// The flow moved to a new state. Fired on whatever thread the work ran on, so a
    /// subscriber that touches the UI must marshal first.
    /// </summary>
    public event EventHandler<UpdateState>? StateChanged;

    /// <summary>
    /// Install now started the installer; the shell should shut the app down in an orderly
    /// way, after which the installer takes over. Fired once.
    /// </summary>
    public event EventHandler? ExitForUpdateRequested;

    /// <summary>True when enough time has passed since the last successful check.</summary>
    /// <remarks>
    /// A failed check does not count, so a PC that is offline keeps trying on every launch
    /// instead of going six hours without noticing. A recorded time in the future — the clock
    /// was set back — also makes the check due.
    /// </remarks>
    public static bool IsCheckDue(DateTime? lastSuccessUtc, DateTime nowUtc) =>
        lastSuccessUtc is not { } last || last > nowUtc || nowUtc - last >= CheckInterval;

    /// <summary>
    /// Checks for updates automatically. Defaults to on: the whole point of the feature.
    /// </summary>
    public async Task<bool> GetAutomaticChecksAsync(CancellationToken ct = default)
    {
        var stored = await _settings.GetAsync("update_auto_check", "", ct).ConfigureAwait(false);
        return bool.TryParse(stored, out var on) ? on : true;
    }

    public Task SetAutomaticChecksAsync(bool on, CancellationToken ct = default) =>
        _settings.SetAsync("update_auto_check", on.ToString(), ct);

    /// <summary>
    /// Runs a check only when one is due. This is what the periodic timer calls; the
    /// Updates page's button uses <see cref="CheckNowAsync"/> and never waits for the timer.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A failure here stays quiet, whatever it was: the timer asks every half hour, and a
    /// machine that just woke up is often not online yet, so a failure the user cannot act on
    /// would otherwise surface over whatever they are doing. The retry is already free: the
    /// last successful check time is only written on success, so a failed check is still due
    /// and the next tick or launch tries again.
    /// </para>
    /// <para>
    /// At launch, a check that is not yet due may still run while the opening-check budget
    /// for the current period allows it.
    /// </para>
    /// </remarks>
    public async Task RunScheduledCheckAsync(bool atOpen = false, CancellationToken ct = default)
    {
        // Only resting states pass. Available is left out, so once an update is offered the timer
        // stops re-checking, while CheckNowAsync still may.
        if (State is not (UpdateState.Idle or UpdateState.UpToDate or UpdateState.Failed))
        {
            return;
        }

        try
        {
            // A settings store that throws lands in the catch below, so the timer's call returns
            // quietly instead of faulting. Cancellation still propagates.
            if (!await GetAutomaticChecksAsync(ct).ConfigureAwait(false))
            {
                return;
            }

            var now = _clock.GetUtcNow().UtcDateTime;
            // A missing or unparseable stored time reads as null, which IsCheckDue treats as due.
            if (!IsCheckDue(await GetLastSuccessfulCheckAsync(ct).ConfigureAwait(false), now))
            {
                if (!atOpen)
                {
                    return;
                }

                var stored = await _settings.GetAsync("update_open_checks", "", ct)
                    .ConfigureAwait(false);
                // TryTake returns null when this period's opening checks are used up. Otherwise it
                // returns the budget with one more taken.
                var budget = OpenCheckBudget.TryTake(OpenChecks.Parse(stored), now, CheckInterval);
                if (budget is null)
                {
                    _logger.LogDebug("Opening update checks used up for this period; waiting for the schedule");
                    return;
                }

                // The spent budget is written before the check runs, so a launch check that then
                // fails still uses its slot.
                await _settings.SetAsync("update_open_checks", budget.Format(), ct)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not read update settings; skipping this check");
            return;
        }

        // Outside the try: CheckAsync handles its own failures and sets the state itself.
        await CheckAsync(manual: false, ct).ConfigureAwait(false);
    }

    /// <summary>The Updates page's button: always asks, whatever the schedule says.</summary>
    public Task CheckNowAsync(CancellationToken ct = default) => CheckAsync(manual: true, ct);

    /// <summary>
    /// Installs now. Returns false when there is nothing to install, something else is
    /// already under way, the idle wait was cancelled, or the installer could not start.
    /// </summary>
    public async Task<bool> InstallNowAsync(CancellationToken ct = default)
    {
        // Another operation holds the guard, so this one returns false without touching the state.
        if (!TryEnter())
        {
            return false;
        }
        try
        {
            var installerPath = await EnsurePreparedAsync(ct).ConfigureAwait(false);
            if (installerPath is null)
            {
                // EnsurePreparedAsync has already set the state, so it is not set again here.
                return false;
            }

            // Non-null here because EnsurePreparedAsync returns a path only once _readyInfo is set
            // for the same update.
            var info = _readyInfo!;

            // While indexing runs, the install waits, and the page is told so on every poll.
            try
            {
                while (_isIndexingBusy())
                {
                    Set(new UpdateState.ReadyToInstall(info, WaitingForIndexing: true, InstallOnExit: false));
                    // The injected clock drives the delay, so a test can advance the poll without
                    // waiting. StateChanged fires again on every pass.
                    await Task.Delay(_idlePoll, _clock, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // The wait was cancelled: leave the page on a plain ready state rather than
                // on the waiting line.
                Set(new UpdateState.ReadyToInstall(info, WaitingForIndexing: false, InstallOnExit: _installOnExit));
                return false;
            }

            // A queued install-on-exit is moot now that the install happens right away.
            _installOnExit = false;

            // relaunch: true appends the relaunch argument. The quit path passes false.
            var status = _installer.Launch(info, installerPath, relaunch: true);
            if (status != UpdateLaunchStatus.Started)
            {
                // A verification failure means the file no longer matches what was verified
                // at download; the installer has deleted it, so the next attempt downloads
                // afresh.
                if (status == UpdateLaunchStatus.VerificationFailed)
                {
                    ForgetDownload();
                }
                Set(new UpdateState.Failed(
                    status == UpdateLaunchStatus.VerificationFailed
                        ? UpdateFailure.VerificationFailed
                        : UpdateFailure.LaunchFailed));
                return false;
            }

            _logger.LogInformation("Update installer for {Version} started; asking the app to exit.", info.Version);
            if (ExitForUpdateRequested is null)
            {
                // A shell that never subscribed leaves the installer waiting for an app that
                // does not exit, so say why nobody moved rather than failing silently.
                _logger.LogWarning(
                    "Nothing handles ExitForUpdateRequested; the installer will time out waiting for the app.");
            }
            // Subscribers run synchronously before this returns true. The busy guard is still held
            // until the finally.
            ExitForUpdateRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally
        {
            // Releases the guard taken by TryEnter on every exit path, including exceptions.
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// Arms "Restart and Update": the shell may take its own ordinary quit path, and
    /// <see cref="RunPendingInstallOnExit"/> does the installing inside it. True when the
    /// download was ready and armed; false when there was nothing to install or nothing
    /// could be prepared, so the shell can close for a plain restart instead of opening one.
    /// </summary>
    public async Task<bool> InstallOnExitAsync(CancellationToken ct = default)
    {
        if (!TryEnter())
        {
            return false;
        }
        try
        {
            if (await EnsurePreparedAsync(ct).ConfigureAwait(false) is null)
            {
                return false;
            }

            // Armed before the state is published, so a subscriber reacting to InstallOnExit
            // already finds the flag set.
            _installOnExit = true;
            Set(new UpdateState.ReadyToInstall(_readyInfo!, WaitingForIndexing: false, InstallOnExit: true));
            return true;
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// Called once, just before the application exits. When an install-on-exit was armed and
    /// the installer could be prepared, starts it; it then waits for this process to leave.
    /// </summary>
    /// <returns>True when an installer was started during shutdown.</returns>
    public bool RunPendingInstallOnExit()
    {
        // All three are needed. InstallNowAsync clears the flag before launching, so quitting
        // after an immediate install never starts a second installer.
        if (!_installOnExit || _readyPath is null || _readyInfo is null)
        {
            return false;
        }

        // Cleared before Launch, so a second call never launches twice, even if Launch throws.
        _installOnExit = false;
        var started = _installer.Launch(_readyInfo, _readyPath, relaunch: false) == UpdateLaunchStatus.Started;
        _logger.LogInformation(
            "Install-on-exit for {Version}: {Result}",
            _readyInfo.Version,
            started ? "started" : "failed to start");
        return started;
    }

    /// <summary>
    /// The first start after an update returns its new version, once; every later start
    /// returns null. Also keeps the stored version current.
    /// </summary>
    public async Task<Version?> TakeWhatsNewAsync(CancellationToken ct = default)
    {
        var last = await _settings.GetAsync("update_last_run_version", "", ct).ConfigureAwait(false);
        var currentVersion = _current.ToString(3);
        if (last != currentVersion)
        {
            // Written only when it changed, so an ordinary start costs no settings write.
            await _settings.SetAsync("update_last_run_version", currentVersion, ct).ConfigureAwait(false);
        }

        // The stored value is already updated, so the next start compares against this version.
        return UpdateVersions.IsUpgradeFrom(last, _current) ? _current : null;
    }

    private async Task CheckAsync(bool manual, CancellationToken ct)
    {
        // A check arriving while any operation holds the guard is dropped silently, not queued.
        if (!TryEnter())
        {
            return;
        }

        try
        {
            // Never check over something already in hand: an install is staged for exit,
            // being fetched, or already started.
            var before = State;
            // Available is allowed so that a new check can refresh or withdraw an offer already
            // shown.
            if (before is not (UpdateState.Idle or UpdateState.UpToDate or UpdateState.Failed or UpdateState.Available))
            {
                return;
            }

            Set(new UpdateState.Checking());
            try
            {
                var result = await _source.CheckForUpdateAsync(ct).ConfigureAwait(false);
                switch (result.Status)
                {
                    case UpdateCheckStatus.UpToDate:
                        await SaveLastSuccessAsync(ct).ConfigureAwait(false);
                        // Clearing the offer also stops EnsurePreparedAsync from reusing an
                        // earlier download, since it returns null first.
                        _available = null;
                        Set(new UpdateState.UpToDate());
                        break;
                    case UpdateCheckStatus.UpdateAvailable:
                        await SaveLastSuccessAsync(ct).ConfigureAwait(false);
                        // A source that reports UpdateAvailable is expected to fill Info; the
                        // null-forgiving operator relies on it.
                        _available = result.Info!;
                        Set(new UpdateState.Available(result.Info!));
                        break;
                    default:
                        // Unreachable: a quiet check keeps what was there; a manual check has
                        // to end somewhere, so it fails with an honest message.
                        _logger.LogInformation("Update check unreachable: {Problem}", result.Problem);
                        // before may be Available, so a quiet failure keeps an earlier offer on
                        // the page.
                        Set(manual ? new UpdateState.Failed(UpdateFailure.Unreachable) : before);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation restores the previous state for manual and scheduled checks alike.
                Set(before);
            }
            catch (Exception ex)
            {
                // A source that throws must not wedge the flow on "Checking…".
                _logger.LogWarning(ex, "Update check failed unexpectedly");
                Set(manual ? new UpdateState.Failed(UpdateFailure.Unreachable) : before);
            }
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// Makes sure the offered installer is on disk and verified, downloading it if needed.
    /// The caller owns the busy flag. Null when there is nothing to install, the download
    /// could not be done, or the file failed verification (the state already says which).
    /// </summary>
    private async Task<string?> EnsurePreparedAsync(CancellationToken ct)
    {
        if (_available is not { } info)
        {
            return null;
        }

        // Reused only for the same offer and only while the file still exists. Launch verifies it
        // again in any case.
        if (_readyPath is not null && _readyInfo == info && File.Exists(_readyPath))
        {
            return _readyPath;
        }

        // Cleared before downloading, so a failure part-way leaves no stale path paired with the
        // new offer.
        ForgetDownload();
        Set(new UpdateState.Downloading(info, 0));
        // The installer reports at most 0.999 while bytes flow and 1 once the file is complete. So
        // 1 is the moment verification starts.
        var progress = new InlineProgress(p => Set(p >= 1
            ? new UpdateState.Verifying(info)
            : new UpdateState.Downloading(info, p)));

        var prepared = await _installer.PrepareAsync(info, progress, ct).ConfigureAwait(false);
        // The token is checked rather than an exception caught, because PrepareAsync turns every
        // exception, cancellation included, into DownloadFailed.
        if (ct.IsCancellationRequested)
        {
            // The shell shut down mid-download: do not start anything, and leave the page
            // where it was in case this session survives.
            Set(new UpdateState.Available(info));
            return null;
        }

        switch (prepared.Status)
        {
            case UpdatePrepareStatus.Ready:
                // Path and info are only ever set together, here, and cleared together in
                // ForgetDownload.
                _readyPath = prepared.InstallerPath;
                _readyInfo = info;
                Set(new UpdateState.ReadyToInstall(info, WaitingForIndexing: false, InstallOnExit: false));
                return _readyPath;
            case UpdatePrepareStatus.VerificationFailed:
                Set(new UpdateState.Failed(UpdateFailure.VerificationFailed));
                return null;
            default:
                Set(new UpdateState.Failed(UpdateFailure.DownloadFailed));
                return null;
        }
    }

    /// <summary>The last successful check's time, or null when there has been none (yet).</summary>
    public async Task<DateTime?> GetLastSuccessfulCheckAsync(CancellationToken ct = default)
    {
        var stored = await _settings.GetAsync("update_last_check_utc", "", ct).ConfigureAwait(false);
        // AssumeUniversal applies only when the text carries no offset. A value that does not
        // parse gives null, which makes a check due.
        return DateTimeOffset.TryParse(
            stored,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var when) ? when.UtcDateTime : null;
    }

    /// <summary>Only a successful check resets the schedule; a failed one is retried.</summary>
    /// <remarks>
    /// A failure to store the time must not turn a successful check into a failed one: the
    /// in-memory outcome already holds, so the only price is the next check coming sooner
    /// than the six hours.
    /// </remarks>
    private async Task SaveLastSuccessAsync(CancellationToken ct)
    {
        try
        {
            // Round-trip "O" format, offset included, which the invariant parse in
            // GetLastSuccessfulCheckAsync reads back exactly.
            var now = _clock.GetUtcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            await _settings.SetAsync("update_last_check_utc", now, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not save the update check time");
        }
    }

    /// <summary>
    /// Drops a remembered installer, so the next install downloads afresh rather than
    /// trusting a file this session already discarded.
    /// </summary>
    private void ForgetDownload()
    {
        _readyPath = null;
        _readyInfo = null;
    }

    /// <summary>Single-flight guard: false when another update operation already holds it.</summary>
    private bool TryEnter() => Interlocked.Exchange(ref _busy, 1) == 0;

    /// <summary>
    /// State is assigned before the event fires, so a handler reading State sees the value it was
    /// handed. There is no lock around either.
    /// </summary>
    private void Set(UpdateState state)
    {
        State = state;
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Reporting inline keeps the order: the final Verifying report happens inside the download,
    /// before Ready is set. A posted report could arrive afterwards and overwrite ReadyToInstall.
    /// </summary>
    private sealed class InlineProgress : IProgress<double>
    {
        private readonly Action<double> _report;

        public InlineProgress(Action<double> report) => _report = report;

        // No SynchronizationContext posting: subscribers to the state marshal themselves.
        public void Report(double value) => _report(value);
    }
}
