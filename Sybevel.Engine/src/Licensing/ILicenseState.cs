namespace Sybevel.Engine.Licensing;

/// <summary>
/// Process-lifetime snapshot cache over <see cref="ILicenseService"/>. Everything that needs a
/// cheap, synchronous answer (such as gating every embedding call) reads <see cref="Current"/>
/// instead of re-validating. Raises <see cref="Changed"/> after a refresh so the shell can update
/// without a restart.
/// </summary>
public interface ILicenseState
{
    /// <summary>
    /// Synchronous and cheap; a refresh replaces the whole snapshot, so read it once per decision
    /// for a consistent view.
    /// </summary>
    LicenseSnapshot Current { get; }

    /// <summary>
    /// Raised after RefreshAsync has swapped in the new snapshot.
    /// </summary>
    event EventHandler Changed;

    /// <summary>Re-reads the license service, replaces the cached snapshot, raises Changed.</summary>
    Task<LicenseSnapshot> RefreshAsync(CancellationToken ct = default);
}
