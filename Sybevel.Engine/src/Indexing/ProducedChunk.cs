namespace Sybevel.Engine.Indexing;

/// <summary>In-memory output of a chunk-production pass over one document. Pipelines
/// generate these from a ParsedDocument, then hash + embed each one before writing.</summary>
public sealed record ProducedChunk
{
    /// <summary>0-based chunk index within the document. The pipeline writes this verbatim
    /// into <c>chunks.chunk_idx</c> so the watermark unique
    /// constraint stays exact.</summary>
    public required int ChunkIdx { get; init; }

    /// <summary>Embedding pre-image. Must be L2-normalized after E5 prefixing
    /// (the embedding pipeline does that step).</summary>
    public required string Text { get; init; }

    /// <summary>Verbatim source slice — diverges from <see cref="Text"/> only when the
    /// producer applies prefix-unifying trimming (e.g. markdown-link reference
    /// lines that bleed into a chunk). Equal to Text for non-markdown chunkers
    /// and for any chunk whose embeddable portion is identical to its source.</summary>
    public required string RawText { get; init; }

    /// <summary>Character offset where this chunk begins within the source section.
    /// Used by the window+neighbors dedup helper to coalesce ranges.</summary>
    public required int CharStart { get; init; }

    /// <summary>Character offset where this chunk ends, exclusive.</summary>
    public required int CharEnd { get; init; }

    /// <summary>Token count of <see cref="Text"/> under the <see cref="SybevelOptions.EmbeddingModelId"/> model's
    /// (BERT WordPiece) tokenizer. The producer computes this as a side
    /// effect of chunk construction; the pipeline stores it in <c>chunks.token_count</c>
    /// for diagnostics + future feature work.</summary>
    public required int TokenCount { get; init; }

    /// <summary>1-based page number this chunk predominantly covers (from extractors
    /// that emit per-page ParsedSections, e.g. PDF). Null when the source has no
    /// natural pagination.</summary>
    public int? PageNumber { get; init; }

    /// <summary>Closest preceding ATX heading (e.g. "## Architecture"), used by
    /// the jump-to-section UI. Null when no heading precedes this chunk
    /// or the chunker doesn't track them.</summary>
    public string? SectionHeading { get; init; }
}
