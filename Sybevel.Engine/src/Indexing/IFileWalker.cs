namespace Sybevel.Engine.Indexing;

/// <summary>
/// Recursive directory crawler: enumerates files under the given roots, yielding an IndexingTask per
/// file. Streaming via IAsyncEnumerable so a large corpus is never fully materialized.
/// </summary>
public interface IFileWalker
{
    /// <summary>
    /// Counters are optional; exclusions are applied during the walk, so excluded files never yield
    /// a task.
    /// </summary>
    IAsyncEnumerable<IndexingTask> WalkAsync(
        IReadOnlyList<string> roots,
        GlobMatcher exclusions,
        WalkCounters? counters = null,
        CancellationToken ct = default);
}
