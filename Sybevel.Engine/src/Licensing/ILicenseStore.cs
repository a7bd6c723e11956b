namespace Sybevel.Engine.Licensing;

/// <summary>
/// The trial record and the Pro token are stored separately, so clearing one leaves the other.
/// </summary>
public interface ILicenseStore
{
    /// <summary>
    /// Null when no trial has been recorded.
    /// </summary>
    Task<TrialRecord?> GetTrialAsync(CancellationToken ct = default);

    Task<bool> SetTrialAsync(TrialRecord record, CancellationToken ct = default);

    /// <summary>
    /// Null when no Pro token is stored.
    /// </summary>
    Task<ProToken?> GetProTokenAsync(CancellationToken ct = default);

    Task<bool> SetProTokenAsync(ProToken token, CancellationToken ct = default);

    /// <summary>Deletes the stored Pro token only; the trial record stays.</summary>
    Task ClearProTokenAsync(CancellationToken ct = default);
}
