namespace Sybevel.Engine.Indexing;

public interface IIndexService
{
    /// <summary>Walks, parses, chunks and stores the content rows.</summary>
    Task<IndexResult> IndexFoldersAsync(IReadOnlyList<string> roots, IProgress<IndexingProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Indexes one file outside any folder walk.
    /// </summary>
    Task IndexSingleFileAsync(string filePath, CancellationToken ct = default);

    Task RemoveFileAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Batch form of RemoveFileAsync.
    /// </summary>
    Task<int> RemoveFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default);

    /// <summary>
    /// Removes the indexed data of every file in the folder.
    /// </summary>
    Task WipeFolderDataAsync(string folderPath, CancellationToken ct = default);

    /// <summary>Embeds indexed content that has no embedding yet.</summary>
    Task EmbedBacklogAsync(CancellationToken ct = default);

    /// <summary>
    /// Startup recovery (idempotent): resets jobs left dangling by a crash.
    /// </summary>
    Task RecoverCrashedJobsAsync(CancellationToken ct = default);
}
