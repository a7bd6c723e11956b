using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Search;

/// <summary>
/// One ranked search result, formed by aggregating per-chunk hits to their parent file. The
/// snippet and best-chunk-id point to a chunk of that file so the UI can render contextual text
/// and deep-link to the page in viewer.
/// </summary>
public sealed record SearchResult
{
    // File-side
    public required long FileId { get; init; }
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    public required string Extension { get; init; }
    public required long SizeBytes { get; init; }
    public required FileSource Source { get; init; }

    // Ranking
    public required double Score { get; init; }

    // Display
    public required string Snippet { get; init; }

    // For "jump to / reveal in viewer" deep links
    public required long BestChunkId { get; init; }
    public required int BestChunkIdx { get; init; }

    // SnippetLine decoration: page/section derived from chunk metadata.
    public int? PageNumber { get; init; }
    /// <summary>
    /// Optional; null means the chunk metadata gives no page or section.
    /// </summary>
    public string? SectionHeading { get; init; }

    // Branch markers
    public required bool MatchedByBm25 { get; init; }
    /// <summary>
    /// The two branch flags are not exclusive; a result can be matched by both.
    /// </summary>
    public required bool MatchedByVector { get; init; }

    // Convenience helpers for UI binding.
    public bool IsLocal => Source == FileSource.Local;
    /// <summary>
    /// Each helper checks one FileSource value, so both are false for any other source.
    /// </summary>
    public bool IsOneDrive => Source == FileSource.OneDrive;

    /// <summary>
    /// Single-line snippet derived from <see cref="Snippet"/> — whitespace runs AND newlines
    /// collapsed to single spaces.
    /// </summary>
    public string SnippetLine => string.Join(' ', ChunkText.StripHeader(Snippet).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
