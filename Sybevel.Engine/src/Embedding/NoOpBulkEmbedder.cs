namespace Sybevel.Engine.Embedding;

/// <summary>
/// The no-op embedding system for when the model and/or license is unavailable: keyword-only
/// retrieval. Status is explicit and never inferred from a failed encode.
/// </summary>
public sealed class NoOpBulkEmbedder : IBulkEmbedder
{
    /// <summary>
    /// Always false, so consumers take the keyword-only path without ever calling EmbedSync.
    /// </summary>
    public bool IsAvailable => false;

    public string? ActiveModelId => null;

    public int Dimension => OnnxEmbedder.EmbeddingDim;

    /// <summary>
    /// Throws unconditionally, even for an empty list.
    /// </summary>
    public float[][] EmbedSync(IReadOnlyList<string> texts) =>
        throw new InvalidOperationException(
            "Embedding is unavailable (keyword-only mode); callers must check IsAvailable first.");
}
