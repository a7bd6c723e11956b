namespace Sybevel.Engine.Licensing;

/// <summary>
/// Trial/Pro license state engine.
/// </summary>
public interface ILicenseService
{
    /// <summary>All UI state in one call.</summary>
    Task<LicenseSnapshot> GetSnapshotAsync(CancellationToken ct = default);

    /// <summary>Handles a key entry: starts the trial or validates a key and activates Pro.</summary>
    Task<KeyEntryResult> EnterKeyAsync(string rawKey, CancellationToken ct = default);

    /// <summary>Cheap gate for embedding jobs: true iff Pro is unlocked.</summary>
    Task<bool> IsProUnlockedAsync(CancellationToken ct = default);

    /// <summary>Wipes the stored license token (back to unlicensed).</summary>
    Task DeactivateAsync(CancellationToken ct = default);

    /// <summary>
    /// Re-checks the stored license; atOpen marks the check made when the application opens.
    /// </summary>
    Task RefundCheckAsync(bool atOpen = false, CancellationToken ct = default);
}
