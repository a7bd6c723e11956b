using Sybevel.Engine.Embedding;

namespace Sybevel.Engine.Search;

/// <summary>
/// Skips dense retrieval while the bulk embedder reports it is unavailable, so hybrid search goes on with
/// keyword hits only instead of waiting for the embedder.
/// </summary>
public sealed class GatedDenseSearch : IDenseSearch
{
    private readonly IBulkEmbedder _gate;
    private readonly IDenseSearch _inner;

    public GatedDenseSearch(IBulkEmbedder gate, IDenseSearch inner)
    {
        _gate = gate;
        _inner = inner;
    }

    /// <summary>
    /// While the gate reports unavailable, returns empty and never calls the inner search.
    /// </summary>
    public async Task<IReadOnlyList<ChunkHit>> SearchAsync(string query, int limit, string? scopePath = null, CancellationToken ct = default)
    {
        // The availability check may block, so it runs off the caller's thread.
        if (!await Task.Run(() => _gate.IsAvailable, ct).ConfigureAwait(false))
        {
            return Array.Empty<ChunkHit>();
        }

        // Reached only when the gate reported available at the time of the check.
        return await _inner.SearchAsync(query, limit, scopePath, ct).ConfigureAwait(false);
    }
}
