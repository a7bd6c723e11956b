using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// One indexing task, held in memory.
/// Every field is init-only, so a task does not change after it is built.
/// </summary>
public sealed record IndexingTask
{
    /// <summary>
    /// Record equality compares all five values, so identical tasks compare equal.
    /// </summary>
    public required string FilePath { get; init; }
    public required long SizeBytes { get; init; }
    public required long Mtime { get; init; }
    public required string MimeType { get; init; }
    public required FileSource Source { get; init; }
}
