using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services.Update;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The Update page and the update rows elsewhere: mirrors where the <see cref="UpdateCoordinator"/>
/// stands, on the UI thread, and hands it the person's "check", "install now" and "install when
/// I quit".
/// </summary>
public sealed partial class UpdatesSettingsViewModel : ObservableObject
{
    private readonly UpdateCoordinator _coordinator;
    private readonly ILogger<UpdatesSettingsViewModel> _logger;
    // Set while the stored switch is being read, so loading it is not saved back.
    private bool _loading;

    public UpdatesSettingsViewModel(
        UpdateCoordinator coordinator, Action<Action> postToUi, ILogger<UpdatesSettingsViewModel> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
        _state = coordinator.State;
        // The coordinator raises on whatever thread did the work.
        coordinator.StateChanged += (_, state) => postToUi(() => State = state);
    }

    /// <summary>Raised once on the first start after an update, with the new version.</summary>
    public event EventHandler<Version>? JustUpdated;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOffer), nameof(OfferText), nameof(HasUpdate), nameof(IsUpdateAvailable),
        nameof(IsReady), nameof(StatusText), nameof(HasStatus), nameof(CanInstallNow), nameof(CanInstallOnQuit),
        nameof(CanCheck))]
    private UpdateState _state;

    [ObservableProperty] private bool _checkAutomatically = true;

    /// <summary>
    /// The Update row shows while an update is on offer, and stays when fetching or starting it
    /// failed, so the failure is told where the person pressed Install.
    /// </summary>
    public bool HasOffer => HasUpdate
        || State is UpdateState.Failed { Failure: not UpdateFailure.Unreachable };

    /// <summary>An update is on offer, from found until it is ready to install.</summary>
    public bool HasUpdate => State is UpdateState.Available or UpdateState.Downloading
        or UpdateState.Verifying or UpdateState.ReadyToInstall;
    public bool IsUpdateAvailable => HasUpdate;
    public bool IsReady => HasUpdate;

    /// <summary>The short word for the navigation row.</summary>
    public string OfferText => State switch
    {
        UpdateState.Available a => "Version " + VersionOf(a.Info),
        UpdateState.Downloading => "Downloading",
        UpdateState.Verifying => "Checking the download",
        UpdateState.ReadyToInstall { InstallOnExit: true } => "Installs when you quit",
        UpdateState.ReadyToInstall r => "Version " + VersionOf(r.Info),
        UpdateState.Failed => "Not installed",
        _ => "",
    };

    public string StatusText => State switch
    {
        UpdateState.Checking => "Looking for a newer version…",
        UpdateState.UpToDate => "You have the newest version.",
        UpdateState.Available a => $"Sybevel {VersionOf(a.Info)} is ready to install.",
        UpdateState.Downloading d => $"Downloading Sybevel {VersionOf(d.Info)}, {Math.Clamp(d.Progress, 0, 1):0%}",
        UpdateState.Verifying v => $"Checking the download of Sybevel {VersionOf(v.Info)}…",
        UpdateState.ReadyToInstall { WaitingForIndexing: true } =>
            "It installs as soon as Sybevel has finished reading your files.",
        UpdateState.ReadyToInstall { InstallOnExit: true } r => $"Sybevel {VersionOf(r.Info)} installs when you quit.",
        UpdateState.ReadyToInstall r => $"Sybevel {VersionOf(r.Info)} is ready to install.",
        UpdateState.Failed f => f.Failure switch
        {
            UpdateFailure.Unreachable => "Could not reach the update server. Check the connection and try again.",
            UpdateFailure.DownloadFailed => "The download did not finish. Try again.",
            UpdateFailure.VerificationFailed => "The download could not be verified, so nothing was installed. Try again.",
            _ => "The installer could not start. Try again.",
        },
        _ => "",
    };

    public bool HasStatus => StatusText.Length > 0;

    public bool CanInstallNow => State is UpdateState.Available or UpdateState.ReadyToInstall { WaitingForIndexing: false };

    public bool CanInstallOnQuit => State is UpdateState.Available
        or UpdateState.ReadyToInstall { WaitingForIndexing: false, InstallOnExit: false };

    public bool CanCheck => State is UpdateState.Idle or UpdateState.UpToDate or UpdateState.Failed;

    /// <summary>Without the keys to check an update with, no check runs on its own.</summary>
    public bool CanCheckAutomatically => UpdateSignatureVerifier.IsConfigured;

    private static string VersionOf(UpdateInfo info) => UpdateVersions.Normalize(info.Version).ToString(3);

    public async Task RefreshAsync()
    {
        State = _coordinator.State;
        _loading = true;
        try
        {
            CheckAutomatically = await _coordinator.GetAutomaticChecksAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the automatic update check setting");
        }
        finally
        {
            _loading = false;
        }
    }

    async partial void OnCheckAutomaticallyChanged(bool value)
    {
        if (_loading) return;
        try
        {
            await _coordinator.SetAutomaticChecksAsync(value).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the automatic update check setting");
        }
    }

    /// <summary>Passes the news of a finished update on to the window that shows What's New.</summary>
    public void ShowJustUpdated(Version version) => JustUpdated?.Invoke(this, version);

    [RelayCommand]
    private Task CheckNowAsync() => RunAsync(_coordinator.CheckNowAsync, "check");

    [RelayCommand]
    private Task InstallNowAsync() => RunAsync(_coordinator.InstallNowAsync, "install");

    [RelayCommand]
    private Task InstallOnQuitAsync() => RunAsync(_coordinator.InstallOnExitAsync, "install on quit");

    // The coordinator reports how each step went through its state; anything it lets through is
    // only logged.
    private async Task RunAsync(Func<CancellationToken, Task> step, string what)
    {
        try
        {
            await step(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update {Step} failed", what);
        }
    }
}
