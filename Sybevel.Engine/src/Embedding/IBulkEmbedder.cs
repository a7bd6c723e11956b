using Microsoft.Extensions.AI;

namespace Sybevel.Engine.Embedding;

/// <summary>
/// The synchronous bulk-embedding contract the indexing path consumes, distinct from the
/// IEmbeddingGenerator seam. The no-op system and the gated wrapper implement it, so either can be
/// plugged in without touching the indexer. EmbedSync is deliberately synchronous: the consumer
/// owns the async boundary.
/// </summary>
public interface IBulkEmbedder
{
    /// <summary>True when embeddings will actually be produced.</summary>
    bool IsAvailable { get; }

    /// <summary>The model actually producing embeddings right now, or null when unavailable.</summary>
    string? ActiveModelId { get; }

    /// <summary>
    /// Reported even when unavailable (all three implementations return OnnxEmbedder.EmbeddingDim,
    /// 384), so storage can be sized without a loaded model.
    /// </summary>
    int Dimension { get; }

    /// <summary>Length-normalized vectors, one per input, in input order. Throws when unavailable.</summary>
    float[][] EmbedSync(IReadOnlyList<string> texts);
}
