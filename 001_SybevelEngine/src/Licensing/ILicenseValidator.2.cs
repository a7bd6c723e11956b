namespace Sybevel.Engine.Licensing;

/// <summary>
/// Validates license keys and re-checks licenses.
/// </summary>
public interface ILicenseValidator
{
    /// <summary>
    /// Activation sends the full key together with the hardware id and its components.
    /// </summary>
    Task<LicenseValidationResult> ValidateAsync(string licenseKey, string hardwareId, IReadOnlyList<string> components, CancellationToken ct = default);

    /// <summary>
    /// A re-check identifies the licence by key id only, not the raw key.
    /// </summary>
    Task<RecheckOutcome> RecheckAsync(string keyId, string hardwareId, CancellationToken ct = default);
}
