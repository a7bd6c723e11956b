using System.Security.Cryptography;

namespace Sybevel.Engine.Indexing;

/// <summary>SHA256 fingerprint of file bytes, as lowercase hex.</summary>
public static class ContentHasher
{
    /// <summary>
    /// Hashes <paramref name="input"/>, reading from the start and rewinding afterwards when the
    /// stream is seekable.
    /// </summary>
    public static async Task<string> HashAsync(Stream input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Rewinding first hashes the whole content even if the stream was already read. A
        // non-seekable stream is hashed from its current position.
        if (input.CanSeek) input.Position = 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buf, 0, read);
        }
        if (input.CanSeek) input.Position = 0;
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        // ReadWrite sharing lets files that other processes hold open for writing still be hashed.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true);
        return await HashAsync(fs, ct).ConfigureAwait(false);
    }
}
