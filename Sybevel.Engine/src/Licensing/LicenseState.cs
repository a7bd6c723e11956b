namespace Sybevel.Engine.Licensing;

/// <summary>
/// Shared, observable current <see cref="LicenseSnapshot"/> for the whole app. Refreshes run one at
/// a time, and <see cref="Changed"/> fires only when the snapshot actually changes.
/// </summary>
public sealed class LicenseState : ILicenseState, IDisposable
{
    private readonly ILicenseService _license;
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);
    /// <summary>
    /// Free and never-trialled until the first refresh. Volatile so readers on other threads see
    /// the latest assignment.
    /// </summary>
    private volatile LicenseSnapshot _current = new(
        Tier: LicenseTier.Free,
        TrialDaysRemaining: 0,
        IsProUnlocked: false,
        InRefundWindow: false,
        TrialConsumed: false,
        Key: null);

    public LicenseState(ILicenseService license)
    {
        _license = license;
    }

    /// <inheritdoc />
    public LicenseSnapshot Current => _current;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    /// <remarks>
    /// If another refresh is already in flight, this call waits for it to finish and then runs its
    /// own. <see cref="Changed"/> is raised after the refresh gate has been released.
    /// </remarks>
    public async Task<LicenseSnapshot> RefreshAsync(CancellationToken ct = default)
    {
        await _oneAtATime.WaitAsync(ct).ConfigureAwait(false);
        LicenseSnapshot snapshot;
        bool changed;
        try
        {
            snapshot = await _license.GetSnapshotAsync(ct).ConfigureAwait(false);
            changed = snapshot != _current;
            _current = snapshot;
        }
        finally
        {
            _oneAtATime.Release();
        }

        // Raised outside the gate, so a handler that calls RefreshAsync again does not wait
        // forever on the non-reentrant semaphore.
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
        return snapshot;
    }

    public void Dispose() => _oneAtATime.Dispose();
}
