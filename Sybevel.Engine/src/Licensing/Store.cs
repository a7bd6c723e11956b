namespace Sybevel.Engine.Licensing;

/// <summary>Persisted trial state.</summary>
public sealed record TrialRecord(
    DateTime StartedUtc,
    DateTime HighWaterUtc,
    string HardwareId,
    IReadOnlyList<string> HardwareComponents,
    string? ActivationToken = null);

/// <summary>Persisted Pro token state.</summary>
public sealed record ProToken(
    string LicenseKey,
    string HardwareId,
    DateTime ActivatedUtc,
    IReadOnlyList<string>? HardwareComponents = null,
    string? ActivationToken = null,
    DateTime? LastRecheckUtc = null,
    OpenChecks? OpenChecks = null);

/// <summary>Snapshot of current license state.</summary>
public sealed record LicenseSnapshot(
    LicenseTier Tier,
    int TrialDaysRemaining,
    bool IsProUnlocked,
    bool InRefundWindow,
    bool TrialConsumed,
    string? Key = null);
