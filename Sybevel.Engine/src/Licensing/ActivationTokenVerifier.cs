using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sybevel.Engine.Licensing;

/// <summary>What the key server signs when it activates a key on a device.</summary>
public sealed record ActivationPayload(
    string KeyId,
    string KeyType,
    string Device,
    IReadOnlyList<string>? Components,
    DateTimeOffset ActivatedUtc,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// Checks an activation token offline: <c>base64url(payload JSON) "." base64url(signature)</c>, an
/// ECDSA P-256 / SHA-256 signature over the exact payload bytes, against the key server's public key
/// embedded here. It checks the signature and shape only; expiry and device are the caller's.
/// </summary>
public sealed class ActivationTokenVerifier
{
    /// <summary>The key server's public key (SubjectPublicKeyInfo, base64).</summary>
    private const string ServerPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErPXbFEIeFnAdnVk8bk/9VEmP3NOa0ooZwLOxuyMvlkYW2ptDihDDa6Hp959a4WpKTc96WjZGtWOa1wAoHgxsQw==";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly byte[] _publicKey;

    public ActivationTokenVerifier() : this(Convert.FromBase64String(ServerPublicKey)) { }

    /// <summary>For tests only: verifies against another public key.</summary>
    internal ActivationTokenVerifier(byte[] subjectPublicKeyInfo) => _publicKey = subjectPublicKeyInfo;

    /// <summary>The signed payload, or null for a missing, malformed or wrongly signed token.</summary>
    public ActivationPayload? Verify(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var parts = token.Trim().Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var payload = Base64Url.DecodeFromChars(parts[0]);
            var signature = Base64Url.DecodeFromChars(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(_publicKey, out _);
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return null;

            var result = JsonSerializer.Deserialize<ActivationPayload>(payload, Json);
            return result is { KeyId: { Length: > 0 }, KeyType: { Length: > 0 }, Device: not null } ? result : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}
