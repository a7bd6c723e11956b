namespace Sybevel.Engine.Indexing;

/// <summary>The totals of one indexing run.</summary>
public sealed record IndexResult
{
    public int FilesIndexed { get; init; }
    public int FilesSkipped { get; init; }
    public int FilesFailed { get; init; }
    public int ChunksIndexed { get; init; }
    public int FilesUnsupported { get; init; }
}

/// <summary>Progress of a run as it goes (a class, so it can be throttled).</summary>
public sealed class IndexingProgress
{
    public IndexingStage Stage { get; init; }
    public int FilesDiscovered { get; init; }
    public int FilesIndexed { get; init; }
    public int FilesSkipped { get; init; }
    public int FilesFailed { get; init; }
    public int ChunksIndexed { get; init; }
    public int FilesUnsupported { get; init; }
    public string? CurrentFile { get; init; }
}

/// <summary>The totals of a queue batch, raised when the queue runs empty.</summary>
public sealed record QueueCompletion(int FilesIndexed, int FoldersScanned, int FoldersFailed, int FilesUnsupported);
