namespace Sybevel.Engine.Licensing;

/// <summary>
/// Protects secret material (license tokens, trial records) at rest.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Data protected under one scope must be unprotected with the same scope; both default to
    /// CurrentUser.
    /// </summary>
    byte[]? Protect(byte[] plaintext, SecretScope scope = SecretScope.CurrentUser);

    byte[]? Unprotect(byte[] ciphertext, SecretScope scope = SecretScope.CurrentUser);
}
