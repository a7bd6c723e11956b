using System.Security.Cryptography;

namespace Sybevel.App.Services.Update;

/// <summary>
/// Checks the release manifest's signature: ECDSA P-256 over SHA-256 of the exact payload bytes,
/// the signature as r‖s (64 bytes), against the public keys built into this app. The private
/// half never ships.
/// </summary>
public sealed class UpdateSignatureVerifier
{
    /// <summary>SubjectPublicKeyInfo, base64. More than one lets a new key take over from an old one.</summary>
    private static readonly string[] EmbeddedKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnLWAYtqrIEXCRhshcrlvbGE+YeLl10zyhP77k8wEKb6u7haXsklkKAjjlfR7w3gErgRn/bqb+/owvc0j6QpPwg==",
    ];

    private readonly IReadOnlyList<byte[]> _keys;

    public UpdateSignatureVerifier() : this(EmbeddedKeys) { }

    internal UpdateSignatureVerifier(IEnumerable<string> publicKeys) =>
        _keys = publicKeys.Select(Convert.FromBase64String).ToList();

    /// <summary>True when this build carries a key, so update checks can mean something.</summary>
    public static bool IsConfigured => EmbeddedKeys.Length > 0;

    public bool HasKeys => _keys.Count > 0;

    public bool IsSigned(byte[] payload, byte[] sig)
    {
        foreach (var key in _keys)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out _);
            if (ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return true;
        }
        return false;
    }
}
