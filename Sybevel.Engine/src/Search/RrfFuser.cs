namespace Sybevel.Engine.Search;

/// <summary>
/// Reciprocal Rank Fusion across two ranked lists (k=60, deduplicated by chunk id).
/// </summary>
public static class RrfFuser
{
    /// <summary>
    /// A larger k flattens rank differences: rank 1 scores 1/61 ≈ 0.0164 and rank 10 scores 1/70 ≈
    /// 0.0143.
    /// </summary>
    public const int DefaultK = 60;

    public static List<(long ChunkId, long FileId, double Score, bool FromBm25, bool FromVector)> Fuse(
        IReadOnlyList<ChunkHit> bm25,
        IReadOnlyList<ChunkHit> dense,
        int k = DefaultK)
    {
        var scores = new Dictionary<long, (long fileId, double score, bool fromBm25, bool fromVector)>();

        // BM25 runs first, so when both branches hit a chunk, its FileId comes from the BM25 hit.
        Accumulate(bm25, k, scores, fromBm25: true);
        Accumulate(dense, k, scores, fromBm25: false);

        return scores
            .Select(kvp => (kvp.Key, kvp.Value.fileId, kvp.Value.score, kvp.Value.fromBm25, kvp.Value.fromVector))
            .OrderByDescending(t => t.score)
            .ToList();
    }

    private static void Accumulate(
        IReadOnlyList<ChunkHit> hits, int k,
        Dictionary<long, (long fileId, double score, bool fromBm25, bool fromVector)> scores,
        bool fromBm25)
    {
        // All branches are weighted 1.0. ChunkHit.Rank is 1-indexed.
        foreach (var hit in hits)
        {
            // Rank must be at least 1; k + Rank of zero or less breaks the score. A chunk at BM25
            // rank 1 and dense rank 3 scores 1/61 + 1/63 ≈ 0.0323.
            double contribution = 1.0 / (k + hit.Rank);

            if (scores.TryGetValue(hit.ChunkId, out var existing))
            {
                // The flags are OR-ed, so a chunk keeps every branch it appeared in.
                scores[hit.ChunkId] = (
                    existing.fileId,
                    existing.score + contribution,
                    existing.fromBm25 || fromBm25,
                    existing.fromVector || !fromBm25);
            }
            else
            {
                // In this method, not-BM25 means the dense branch.
                scores[hit.ChunkId] = (hit.FileId, contribution, fromBm25, !fromBm25);
            }
        }
    }
}

/// <summary>
/// A single ranked chunk hit from one retrieval branch.
/// </summary>
public sealed record ChunkHit
{
    /// <summary>
    /// The join key for RRF dedup.
    /// </summary>
    public required long ChunkId { get; init; }

    /// <summary>FK into files (denormalised for cheap grouping).</summary>
    public required long FileId { get; init; }

    /// <summary>1-indexed rank within this branch's hit list (1 = best).</summary>
    public required int Rank { get; init; }

    /// <summary>
    /// Raw engine score, forwarded so the call site can do domain-appropriate normalisation
    /// without re-querying.
    /// </summary>
    public required double RawScore { get; init; }
}
