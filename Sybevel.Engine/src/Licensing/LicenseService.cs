using Microsoft.Extensions.Logging;

namespace Sybevel.Engine.Licensing;

/// <summary>
/// Central authority for the licensing state: the Free / Trial / Pro <see cref="LicenseSnapshot"/>,
/// keyed activation, and throttled refund re-checks.
/// </summary>
/// <remarks>
/// <para><b>Snapshot precedence:</b> first a stored Pro token — verify its signature and expiry, match
/// it to this device, then honour it. Otherwise a stored trial record, which is evaluated through the
/// <b>high-water mark</b>: if the clock has moved back beyond the rollback skew on a used trial
/// (<c>now &lt; highWater − skew</c>), the trial has ended. Days remaining are computed from the
/// high-water mark only.</para>
/// </remarks>
public sealed class LicenseService : ILicenseService, IDisposable
{
    /// <summary>Length of the downloadable trial.</summary>
    public const int TrialDays = 30;

    /// <summary>Window within which a paid activation is re-checked against the key's refund record.</summary>
    public const int RecheckWindowDays = 30;

    /// <summary>
    /// The trial ends as soon as the high-water mark reaches start plus this span, compared exactly
    /// rather than at whole-day boundaries.
    /// </summary>
    private static readonly TimeSpan TrialSpan = TimeSpan.FromDays(TrialDays);

    /// <summary>
    /// Largest movement of the clock back behind the trial's high-water mark that is treated as
    /// ordinary clock wobble. A bigger step back on a <b>used</b> trial ends the trial.
    /// </summary>
    public static readonly TimeSpan RollbackSkew = TimeSpan.FromHours(24);

    /// <summary>How often a signed activation may be re-checked against the key server.</summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(3);

    /// <summary>Free state: nothing — never trialled. <c>TrialConsumed = false</c>.</summary>
    private static readonly LicenseSnapshot NeverTrialledSnapshot = new(
        Tier: LicenseTier.Free, TrialDaysRemaining: 0, IsProUnlocked: false, InRefundWindow: false, TrialConsumed: false);

    /// <summary>Free state: the trial was used and has ended. <c>TrialConsumed = true</c>.</summary>
    private static readonly LicenseSnapshot TrialEndedSnapshot = new(
        Tier: LicenseTier.Free, TrialDaysRemaining: 0, IsProUnlocked: false, InRefundWindow: false, TrialConsumed: true);

    private readonly ILicenseStore _store;
    private readonly ILicenseValidator _validator;
    private readonly IHardwareIdProvider _hwid;
    private readonly IClock _clock;
    private readonly ActivationTokenVerifier _tokens;
    private readonly ILogger<LicenseService> _log;
    /// <summary>
    /// Serialises refund rechecks. A background pass skips when the gate is held; an opening pass
    /// waits for it.
    /// </summary>
    private readonly SemaphoreSlim _recheckGate = new(1, 1);

    public LicenseService(
        ILicenseStore store,
        ILicenseValidator validator,
        IHardwareIdProvider hwid,
        IClock clock,
        ActivationTokenVerifier tokens,
        ILogger<LicenseService> log)
    {
        _store = store;
        _validator = validator;
        _hwid = hwid;
        _clock = clock;
        _tokens = tokens;
        _log = log;
    }

    /// <inheritdoc/>
    public void Dispose() => _recheckGate.Dispose();

    /// <inheritdoc/>
    public async Task<LicenseSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        // Pro rung first: a previously-activated licence key trumps any trial. Only when no
        // Pro state is present do we fall through to the trial high-water logic.
        var pro = await ResolveProAsync(ct).ConfigureAwait(false);
        if (pro is not null) return pro;

        var trial = await _store.GetTrialAsync(ct).ConfigureAwait(false);
        // No stored trial record from either source means a trial was never activated here.
        if (trial is null) return NeverTrialledSnapshot;

        return await EvaluateTrialAsync(trial, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The Pro snapshot this device holds on the strength of its own local state: a saved licence key
    /// whose activation verifies, has not expired and matches this machine. Any failure returns
    /// <see langword="null"/>, so the caller falls through to the trial. Needs no network: the
    /// revocation re-check is separate (<see cref="RefundCheckAsync"/>).
    /// </summary>
    private async Task<LicenseSnapshot?> ResolveProAsync(CancellationToken ct)
    {
        var stored = await _store.GetProTokenAsync(ct).ConfigureAwait(false);
        if (stored is null) return null;

        // Only a "paid" activation counts here. Any other key type in the Pro slot returns null,
        // and the snapshot falls through to the trial.
        var payload = LiveActivation(stored.ActivationToken, keyType: "paid");
        if (payload is null)
        {
            _log.LogWarning("Saved licence has no valid activation — ignoring it.");
            return null;
        }

        if (!IsThisDevice(payload))
        {
            _log.LogWarning("Licence is not activated for this device — ignoring it.");
            return null;
        }

        // InRefundWindow reports whether the signed activation is still inside the refund
        // window, not whether a recheck has run.
        return new LicenseSnapshot(
            Tier: LicenseTier.Pro,
            TrialDaysRemaining: 0,
            IsProUnlocked: true,
            InRefundWindow: InRecheckWindow(payload),
            TrialConsumed: false,
            Key: stored.LicenseKey);
    }

    /// <summary>
    /// The signed key inside <paramref name="activationToken"/>, but only when it verifies, is for
    /// <paramref name="keyType"/>, and has not expired. Expiry is taken from the token's own
    /// <see cref="ActivationPayload.ExpiresUtc"/> and checked against the local clock; no network.
    /// </summary>
    private ActivationPayload? LiveActivation(string activationToken, string keyType)
    {
        var payload = _tokens.Verify(activationToken);
        if (payload is null || payload.KeyType != keyType) return null;
        // The comparison is strict, so at exactly ExpiresUtc the activation is already dead.
        return _clock.UtcNow < payload.ExpiresUtc.UtcDateTime ? payload : null;
    }

    /// <summary>
    /// Whether the signed activation belongs to this machine. The live hardware id normally matches
    /// <see cref="ActivationPayload.Device"/> exactly. When it does not, the activation's signed
    /// per-component list is consulted and any single component that still matches counts.
    /// </summary>
    private bool IsThisDevice(ActivationPayload token)
    {
        var provider = _hwid;
        var live = provider.GetHardwareId();
        // An unreadable id never matches, even when the stored components would.
        if (string.IsNullOrEmpty(live))
        {
            _log.LogWarning("Hardware id unreadable — the licence cannot be matched to this device right now.");
            return false;
        }

        // Case-insensitive, the same comparison used when the server's activation is first
        // verified.
        if (string.Equals(token.Device, live, StringComparison.OrdinalIgnoreCase)) return true;

        var signed = token.Components;
        // An activation without a signed component list can only match through the exact id.
        if (signed is not { Count: > 0 }) return false;

        // One live component found in the signed list is enough, however many others differ.
        var matches = provider.GetHardwareComponents().Any(c =>
            signed.Contains(c, StringComparer.OrdinalIgnoreCase));

        if (matches)
        {
            _log.LogInformation(
                "Hardware id changed but a signed component still matches — same device.");
        }

        return matches;
    }

    /// <summary>Whether the signed activation is inside its 30-day refund recheck window.</summary>
    private bool InRecheckWindow(ActivationPayload token)
    {
        // Measured from the signed activation time, not the locally stored ProToken.ActivatedUtc.
        // A clock behind it gives a negative elapsed, which still counts as inside the window.
        var elapsed = _clock.UtcNow - token.ActivatedUtc.UtcDateTime;
        return elapsed < TimeSpan.FromDays(RecheckWindowDays);
    }

    /// <summary>
    /// Evaluate the trial: detect a <em>used</em> trial's clock being wound back, and otherwise compute
    /// days remaining + trial-ended from the high-water mark. The high-water mark is lifted to
    /// <c>now</c> on progress (persisted via <see cref="ILicenseStore.SetTrialAsync"/>); if the store
    /// write fails, the in-memory high-water is still used.
    /// </summary>
    /// <remarks>
    /// When the clock is behind the high-water mark by more than <see cref="RollbackSkew"/>:
    /// <list type="bullet">
    /// <item><description>a <b>used</b> trial (high-water more than the skew past its start) has
    /// ended;</description></item>
    /// <item><description>an <b>unused</b> trial is re-anchored to <c>now</c>, both
    /// values.</description></item>
    /// </list>
    /// </remarks>
    private async Task<LicenseSnapshot> EvaluateTrialAsync(TrialRecord trial, CancellationToken ct)
    {
        // Read once so every comparison below uses the same instant.
        var now = _clock.UtcNow;

        // A trial whose token has run out, or no longer matches this device, counts as ended.
        var payload = LiveActivation(trial.ActivationToken, keyType: "trial");
        // Checked before any rollback logic, so an expired or foreign token ends the trial
        // whatever the high-water mark says.
        if (payload is null || !IsThisDevice(payload))
        {
            _log.LogWarning(
                "Trial record has no valid activation for this device — treating it as ended.");
            return TrialEndedSnapshot;
        }

        // Example: with the high-water mark at day 10, now at day 9.5 (12 hours back) stays within
        // the skew and returns with the mark unchanged. Now at day 8 is beyond it.
        if (now < trial.HighWaterUtc - RollbackSkew)
        {
            // A used trial rewound past its high-water mark by more than the tolerance → ended.
            if (trial.HighWaterUtc - trial.StartedUtc > RollbackSkew)
            {
                _log.LogWarning(
                    "Clock moved back (now {Now:o} vs high-water {High:o}) on a used trial — treating it as ended.",
                    now, trial.HighWaterUtc);
                return TrialEndedSnapshot;
            }

            // An unused trial was anchored under a clock that disagrees with this one; re-anchor both values.
            _log.LogWarning(
                "Trial anchored under a bad clock (now {Now:o} vs start {Start:o}, unused) — re-anchoring to now.",
                now, trial.StartedUtc);
            // Elapsed drops to zero, so the re-anchored trial reports the full 30 days again.
            var reanchored = trial with { StartedUtc = now, HighWaterUtc = now };
            // Unlike the forward advance below, a failed write here ends the trial instead of
            // using the in-memory record.
            if (!await _store.SetTrialAsync(reanchored, ct).ConfigureAwait(false))
            {
                _log.LogWarning(
                    "Re-anchored trial could not be persisted — failing closed to Free.");
                return TrialEndedSnapshot;
            }

            return TrialSnapshot(reanchored);
        }

        // The mark only ever moves forward, so stepping back within the skew regains no days.
        if (now > trial.HighWaterUtc)
        {
            trial = trial with { HighWaterUtc = now };
            var saved = false;
            // Cancellation escapes. Any other store exception is only logged, and this call still
            // uses the advanced mark.
            try
            {
                saved = await _store.SetTrialAsync(trial, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Saving the advanced trial high-water mark failed.");
            }

            if (!saved)
            {
                _log.LogWarning(
                    "Could not persist the advanced trial high-water mark; using the in-memory value.");
            }
        }

        return TrialSnapshot(trial);
    }

    private static LicenseSnapshot TrialSnapshot(TrialRecord trial)
    {
        var elapsed = trial.HighWaterUtc - trial.StartedUtc;
        // At exactly 30 days elapsed this returns the ended snapshot, not Trial with 0 days left.
        if (elapsed >= TrialSpan)
        {
            return TrialEndedSnapshot;
        }

        // Used days are floored: 2.5 days elapsed gives 30 − 2 = 28 left, and 29.9 days gives 1.
        // The result is never below 0.
        var daysLeft = Math.Max(0, TrialDays - (int)Math.Floor(elapsed.TotalDays));
        return new LicenseSnapshot(
            Tier: LicenseTier.Trial,
            TrialDaysRemaining: daysLeft,
            IsProUnlocked: true,
            InRefundWindow: false,
            TrialConsumed: false,
            Key: null);
    }

    /// <inheritdoc/>
    /// <remarks>
    /// <see cref="ProToken.ActivatedUtc"/> is stamped from <see cref="IClock.UtcNow"/>;
    /// <see cref="TrialRecord.StartedUtc"/> comes from the server-signed activation.
    /// </remarks>
    public async Task<KeyEntryResult> EnterKeyAsync(string rawKey, CancellationToken ct = default)
    {
        // Normalize returns null for a malformed key or a wrong check symbol, and nothing is sent
        // to the network then.
        var key = ShortKey.Normalize(rawKey);
        if (key is null) return Refused(KeyRefusal.NotValid, "Not a well-formed key, or its check symbol is wrong.");

        // The same id is sent to the server and later compared with the signed Device, so an empty
        // id is refused before any request.
        var hardwareId = _hwid.GetHardwareId();
        if (string.IsNullOrEmpty(hardwareId))
        {
            _log.LogWarning("Activation rejected — could not identify this device (empty hardware id).");
            return Refused(KeyRefusal.DeviceUnreadable, "Could not identify this device. Please try again.");
        }

        var (payload, token, online) = await ActivateOnlineAsync(
            key, ShortKey.KeyId(key), hardwareId, ct).ConfigureAwait(false);
        // A null payload always comes with the refusal to return in Online.
        if (payload is null) return online!;

        // The signed key type decides. Anything other than "trial" is saved as paid, but
        // ResolveProAsync later honours only "paid".
        return payload.KeyType == "trial"
            ? await StartTrialAsync(payload, token, ct).ConfigureAwait(false)
            : await SavePaidAsync(key, hardwareId, token, ct).ConfigureAwait(false);
    }

    private static KeyEntryResult Refused(KeyRefusal refusal, string reason) =>
        new(KeyEntryOutcome.Refused, reason, refusal);

    /// <summary>
    /// Ask the key server to activate and countersign <paramref name="key"/> for this device. Returns
    /// the verified payload and its token, or — with a null payload — the refusal to hand back.
    /// </summary>
    private async Task<(ActivationPayload? Payload, string? Token, KeyEntryResult? Online)>
        ActivateOnlineAsync(string key, string keyId, string hardwareId, CancellationToken ct)
    {
        LicenseValidationResult result;
        try
        {
            result = await _validator.ValidateAsync(
                key, hardwareId, _hwid.GetHardwareComponents(), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, whether a timeout or the caller's token, is reported as a
            // connection problem rather than rethrown.
            return (null, null, Refused(KeyRefusal.NoInternet, "Activation timed out — check your connection."));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Key activation failed to reach the key server.");
            return (null, null, Refused(KeyRefusal.NoInternet, "Could not reach the key server."));
        }

        if (!result.IsValid)
        {
            // A refusal without a reason code is reported as NotValid.
            return (null, null, Refused(
                result.Refusal == KeyRefusal.None ? KeyRefusal.NotValid : result.Refusal,
                result.Reason));
        }

        // The server's answer must verify locally: valid signature, the same key id, the same
        // hardware id that was sent, and not already expired. Any mismatch unlocks nothing.
        var payload = _tokens.Verify(result.Token);
        if (payload is null || payload.KeyId != keyId ||
            !string.Equals(payload.Device, hardwareId, StringComparison.OrdinalIgnoreCase) ||
            _clock.UtcNow >= payload.ExpiresUtc.UtcDateTime)
        {
            _log.LogWarning("The key server's activation for {KeyId} did not verify — nothing unlocked.", keyId);
            return (null, null, Refused(KeyRefusal.ServerTrouble, "The key server's answer could not be verified."));
        }

        return (payload, result.Token, null);
    }

    private async Task<KeyEntryResult> StartTrialAsync(
        ActivationPayload payload, string? rawToken, CancellationToken ct)
    {
        // The trial start comes from the signed activation time, not the local clock.
        var started = payload.ActivatedUtc.UtcDateTime;
        var existing = await _store.GetTrialAsync(ct).ConfigureAwait(false);
        // Re-entering the same trial keeps progress: when the stored start equals the signed one,
        // the later high-water mark survives. Otherwise the mark restarts at the start.
        var highWater = existing is not null && existing.StartedUtc == started && existing.HighWaterUtc > started
            ? existing.HighWaterUtc
            : started;
        var record = new TrialRecord(
            StartedUtc: started,
            HighWaterUtc: highWater,
            HardwareId: _hwid.GetHardwareId(),
            HardwareComponents: [.. _hwid.GetHardwareComponents()],
            ActivationToken: rawToken!);
        // A trial is reported started only when at least one store location accepted the record.
        if (!await _store.SetTrialAsync(record, ct).ConfigureAwait(false))
        {
            _log.LogWarning("Trial record could not be persisted — refusing the activation.");
            return Refused(KeyRefusal.SaveFailed, "Could not save your trial on this device. Please try again.");
        }

        return new KeyEntryResult(KeyEntryOutcome.TrialStarted);
    }

    private async Task<KeyEntryResult> SavePaidAsync(
        string key, string hardwareId, string? token, CancellationToken ct)
    {
        // Refund-window checks read the signed activation time, not this field. LastRecheckUtc
        // starts null, so the first refund recheck is never throttled.
        var stored = new ProToken(
            LicenseKey: key,
            HardwareId: hardwareId,
            ActivatedUtc: _clock.UtcNow,
            HardwareComponents: [.. _hwid.GetHardwareComponents()],
            ActivationToken: token!,
            LastRecheckUtc: null);
        if (!await _store.SetProTokenAsync(stored, ct).ConfigureAwait(false))
        {
            _log.LogWarning("Licence could not be persisted on this device — reporting activation failure.");
            return Refused(KeyRefusal.SaveFailed, "Could not save your license on this device. Please try again.");
        }

        return new KeyEntryResult(KeyEntryOutcome.ProActivated);
    }

    /// <inheritdoc/>
    public async Task<bool> IsProUnlockedAsync(CancellationToken ct = default)
    {
        var snapshot = await GetSnapshotAsync(ct).ConfigureAwait(false);
        return snapshot.IsProUnlocked;
    }

    /// <inheritdoc/>
    public Task DeactivateAsync(CancellationToken ct = default) => _store.ClearProTokenAsync(ct);

    /// <inheritdoc/>
    public async Task RefundCheckAsync(bool atOpen = false, CancellationToken ct = default)
    {
        // An opening call blocks on the gate. A background call tries once without waiting and
        // returns if the gate is held.
        if (atOpen)
        {
            // The one recheck the user is waiting on: queue behind a background pass that is already
            // running instead of skipping.
            await _recheckGate.WaitAsync(ct).ConfigureAwait(false);
        }
        else if (!_recheckGate.Wait(millisecondsTimeout: 0, ct))
        {
            // A pass is already in flight — nothing to gain from issuing a second one simultaneously.
            return;
        }

        // Every path after the gate is taken goes through the finally below, so early returns
        // still release it.
        try
        {
            // Only a licence with a live activation can be checked at all.
            var stored = await _store.GetProTokenAsync(ct).ConfigureAwait(false);
            if (stored is null) return;

            var token = LiveActivation(stored.ActivationToken, keyType: "paid");
            // Expired, unverifiable or non-paid activations are never rechecked.
            if (token is null) return;

            // The network re-check only runs while the activation is inside its refund window.
            if (!InRecheckWindow(token)) return;

            var now = _clock.UtcNow;

            // Throttle on the last attempted re-check.
            var openChecks = stored.OpenChecks;
            // The throttle applies only when the last stamp is not in the future. Example: a stamp
            // 1 hour old is inside the 3-hour interval, while a clock behind the stamp lets the
            // check run.
            if (stored.LastRecheckUtc is { } lastCheckUtc && now >= lastCheckUtc &&
                now - lastCheckUtc < RecheckInterval)
            {
                // Inside the interval only an opening check may run, and only while the opening budget lasts.
                if (!atOpen) return;

                // A null result means the opening budget for this interval is spent. Otherwise the
                // updated budget is saved along with the stamp below.
                openChecks = OpenCheckBudget.TryTake(stored.OpenChecks, now, RecheckInterval);
                if (openChecks is null)
                {
                    _log.LogDebug("Opening key checks used up for this period; waiting for the usual gap.");
                    return;
                }
            }

            // The stamp records that a network check ran, not that it succeeded; written before the
            // request so an unreachable network cannot turn into one request per launch.
            if (!await _store.SetProTokenAsync(stored with { LastRecheckUtc = now, OpenChecks = openChecks }, ct)
                    .ConfigureAwait(false))
            {
                _log.LogDebug("Could not save the recheck time; skipping this refund recheck.");
                return;
            }

            // Uses the signed key id and device, not the locally stored fields.
            var outcome = await _validator.RecheckAsync(token.KeyId, token.Device, ct).ConfigureAwait(false);
            // Only a definite Refunded answer clears the licence. Every other outcome leaves it in
            // place.
            if (outcome == RecheckOutcome.Refunded)
            {
                // The store blanks the Pro row, which reads back as no token, so the next snapshot
                // falls through to the trial.
                await DeactivateAsync(ct).ConfigureAwait(false);
                _log.LogWarning("License refunded — reverted to Free.");
            }
            else if (outcome == RecheckOutcome.Unknown)
            {
                _log.LogDebug("Refund recheck inconclusive; staying Pro.");
            }
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            // The check itself failed — a transport or store problem — and the user stays Pro.
            // Only a caller cancellation escapes.
            _log.LogDebug(ex, "Refund recheck could not complete; staying Pro.");
        }
        finally
        {
            _recheckGate.Release();
        }
    }
}
