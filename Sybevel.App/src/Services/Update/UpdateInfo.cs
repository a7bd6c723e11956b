namespace Sybevel.App.Services.Update
{
    /// <summary>
    /// A remote release that outranks the running build, with the installer URL and its
    /// SHA-256 hash.
    /// </summary>
    public sealed record UpdateInfo(Version Version, string Url, string Sha256, string? Notes);
}
