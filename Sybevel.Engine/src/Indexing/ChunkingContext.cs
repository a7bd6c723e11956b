namespace Sybevel.Engine.Indexing;

/// <summary>Inputs to the chunker. The chunker builds each chunk's prefix from the file and folder names.</summary>
public sealed record ChunkingContext
{
    /// <summary>Absolute path of the file being chunked.</summary>
    public required string FilePath { get; init; }

    /// <summary>Filename only (leaf), e.g. <c>"Plaintiff_v_Defendant_-_Complaint_-_2025-04-15.pdf"</c>.</summary>
    public required string FileName { get; init; }

    /// <summary>Parent directory, e.g. <c>"01_Pleadings"</c>. Empty string if file is at root.</summary>
    public required string ParentDir { get; init; }

    /// <summary>Per-chunk token cap. Default 510.</summary>
    public int MaxTokens { get; init; } = 510;

    /// <summary>Reserved tokens for prepended prefix. Default 32.</summary>
    public int PrefixTokenBudget { get; init; } = 32;

    /// <summary>Cross-chunk overlap in tokens. Default 64.</summary>
    public int OverlapTokens { get; init; } = 64;
}
