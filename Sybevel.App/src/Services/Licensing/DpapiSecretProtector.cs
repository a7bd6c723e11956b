/*
 * Encrypts and decrypts licence secrets with Windows DPAPI, either for the current user or for the
 * whole machine. Both directions derive the DPAPI scope and the entropy from the same SecretScope
 * value. Both turn a CryptographicException into null, so callers must check the result for null.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Licensing;

namespace Sybevel.App.Services.Licensing;

/// <summary>
/// Protects licence secrets with Windows DPAPI, scoped to the current user or to the machine,
/// each scope with its own entropy. Failures return null instead of throwing.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Decryption needs the same entropy and scope that encryption used, so a blob protected under
    /// one scope will not unprotect under the other.
    /// </summary>
    private static readonly byte[] UserEntropy = "Sybevel.License.v1"u8.ToArray();
    private static readonly byte[] MachineEntropy = "Sybevel.Trial.Machine.v1"u8.ToArray();

    private readonly ILogger<DpapiSecretProtector> _log;

    public DpapiSecretProtector(ILogger<DpapiSecretProtector> log) => _log = log;

    public byte[]? Protect(byte[] plaintext, SecretScope scope = SecretScope.CurrentUser)
    {
        try
        {
            return ProtectedData.Protect(plaintext, EntropyFor(scope), Map(scope));
        }
        catch (CryptographicException ex)
        {
            _log.LogWarning(ex, "DPAPI protect failed ({Scope}).", scope);
            return null;
        }
    }

    public byte[]? Unprotect(byte[] ciphertext, SecretScope scope = SecretScope.CurrentUser)
    {
        try
        {
            return ProtectedData.Unprotect(ciphertext, EntropyFor(scope), Map(scope));
        }
        catch (CryptographicException)
        {
            // Not logged, unlike a Protect failure.
            return null;
        }
    }

    /// <summary>
    /// Anything but Machine maps to CurrentUser, matching EntropyFor.
    /// </summary>
    private static DataProtectionScope Map(SecretScope scope)
        => scope == SecretScope.Machine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

    private static byte[] EntropyFor(SecretScope scope)
        => scope == SecretScope.Machine ? MachineEntropy : UserEntropy;
}
