using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// 一次索引任务的内存载体。
/// 全部字段 init-only，构造后不可变。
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
