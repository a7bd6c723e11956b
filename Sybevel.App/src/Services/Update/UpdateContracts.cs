namespace Sybevel.App.Services.Update;

/// <summary>Where the release manifest comes from.</summary>
public interface IUpdateSource
{
    /// <summary>Never throws for network or manifest trouble; that is <see cref="UpdateCheckStatus.Unreachable"/>.</summary>
    Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct);
}

/// <summary>Downloads, verifies and starts the installer.</summary>
public interface IUpdateInstaller
{
    Task<UpdatePreparation> PrepareAsync(UpdateInfo update, IProgress<double> progress, CancellationToken ct);

    UpdateLaunchStatus Launch(UpdateInfo update, string installerPath, bool relaunch);
}

/// <summary>The few values the update flow keeps between runs.</summary>
public interface IUpdateSettingsStore
{
    Task<string> GetAsync(string key, string fallback, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);
}

/// <summary>The update flow's values, in the app's settings table.</summary>
public sealed class AppStateUpdateSettings : IUpdateSettingsStore
{
    private readonly AppStateService _state;

    public AppStateUpdateSettings(AppStateService state) => _state = state;

    public Task<string> GetAsync(string key, string fallback, CancellationToken ct) => _state.GetSettingAsync(key, fallback, ct);

    public Task SetAsync(string key, string value, CancellationToken ct) => _state.SetSettingAsync(key, value, ct);
}

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Unreachable,
}

public enum UpdatePrepareStatus
{
    Ready,
    VerificationFailed,
    DownloadFailed,
}

public enum UpdateLaunchStatus
{
    Started,
    VerificationFailed,
    LaunchFailed,
}

/// <summary>Why the flow stopped, for the Updates page to put in words.</summary>
public enum UpdateFailure
{
    Unreachable,
    DownloadFailed,
    VerificationFailed,
    LaunchFailed,
}

/// <summary>Where the update flow stands.</summary>
public abstract record UpdateState
{
    private UpdateState() { }

    public sealed record Idle : UpdateState;

    public sealed record Checking : UpdateState;

    public sealed record UpToDate : UpdateState;

    public sealed record Available(UpdateInfo Info) : UpdateState;

    /// <summary>Progress runs from 0 to just under 1 while bytes arrive.</summary>
    public sealed record Downloading(UpdateInfo Info, double Progress) : UpdateState;

    public sealed record Verifying(UpdateInfo Info) : UpdateState;

    /// <summary>On disk and verified; waiting for indexing to finish, or armed to install at quit.</summary>
    public sealed record ReadyToInstall(UpdateInfo Info, bool WaitingForIndexing, bool InstallOnExit) : UpdateState;

    public sealed record Failed(UpdateFailure Failure) : UpdateState;
}

/// <summary>The signed envelope <c>latest.json</c> is.</summary>
public sealed class SignedManifestEnvelope
{
    public string? Payload { get; set; }
    public string? Sig { get; set; }
}

/// <summary>The manifest inside the envelope, trusted only once its signature verified.</summary>
public sealed class UpdateManifest
{
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
}
