namespace Sybevel.Engine.Scanned;

/// <summary>
/// The recovered text for a file, keyed by its content hash.
/// </summary>
public interface IScannedTextStore
{
    /// <summary>
    /// The text already recovered for a content, by page number.
    /// </summary>
    Task<IReadOnlyDictionary<int, string>> GetPagesAsync(string contentHash, CancellationToken ct = default);

    /// <summary>
    /// Saves one page's text.
    /// <para/>
    /// <paramref name="whileIndexed"/> optionally guards the write; null — the
    /// default — writes unconditionally.
    /// </summary>
    Task<bool> SavePageAsync(string contentHash, int pageNumber, string text, string? whileIndexed = null, CancellationToken ct = default);

    /// <summary>
    /// Removes pages whose content no longer exists, returning how many were removed.
    /// </summary>
    Task<int> PruneOrphansAsync(CancellationToken ct = default);
}
