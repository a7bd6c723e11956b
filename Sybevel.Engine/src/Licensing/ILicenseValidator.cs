namespace Sybevel.Engine.Licensing;

/// <summary>
/// Validates a license key against the license server.
///
/// The result says whether the seat was refused because the key was refused,
/// or because no server answered. See <see cref="KeyRefusal"/>.
/// </summary>
public interface ILicenseValidator
{
    /// <summary>
    /// A valid result carries the server's signed session token. Nothing in this interface inspects
    /// it, so its contents are the server's to define.
    /// </summary>
    Task<LicenseValidationResult> ValidateAsync(
        string licenseKey,
        string hardwareId,
        IReadOnlyList<string> components,
        CancellationToken ct = default);

    /// <summary>
    /// Asks the server whether an already-issued session is still good, using
    /// only the key id that session was minted under (see <see cref="RecheckOutcome"/>).
    ///
    /// Defaults to <see cref="RecheckOutcome.Unknown"/>, so any validator that
    /// isn't talking to a live endpoint leaves a good session alone and only a
    /// server that actively says otherwise can take one away.
    /// </summary>
    Task<RecheckOutcome> RecheckAsync(
        string keyId,
        string hardwareId,
        CancellationToken ct = default) => Task.FromResult(RecheckOutcome.Unknown);
}

/// <summary>Result of a validation attempt. Either a signed session token,
/// or a refusal - and the refusal says which <i>kind</i> it was, not just
/// that it happened.</summary>
public sealed record LicenseValidationResult(
    bool IsValid,
    string? Reason = null,
    KeyRefusal Refusal = KeyRefusal.None,
    string? Token = null);
