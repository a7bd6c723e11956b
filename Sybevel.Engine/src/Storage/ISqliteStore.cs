/*
 * Storage contracts for the SQLite index. One set of methods reads folder summaries, file counts
 * under a folder, skipped files, the index size and status totals. Another covers the store's
 * lifecycle: the database path, opening connections, and setting up the schema and embedding
 * model. Two enums record where a file comes from and why the scanner left it unsearchable.
 */
namespace Sybevel.Engine.Storage;

/// <summary>
/// Where a file lives; the CloudOnly skip reason refers to files from the OneDrive source.
/// </summary>
public enum FileSource
{
    Local,
    OneDrive,
}
/// <summary>
/// Read APIs over the index store.
/// </summary>
public interface ILibraryQueries
{
    /// <summary>One summary per known root folder.</summary>
    Task<IReadOnlyList<RootFolderSummary>> GetFolderSummariesAsync(CancellationToken ct = default);

    /// <summary>
    /// Count of indexed files under a folder, optionally including subfolders.
    /// </summary>
    Task<int> CountFilesAsync(string folderPath, bool includeSubfolders = true, CancellationToken ct = default);

    /// <summary>
    /// Every file the scanner recognised but could not make searchable.
    /// </summary>
    Task<SkippedFilesReport> GetSkippedFilesAsync(CancellationToken ct = default);

    /// <summary>Size in bytes of the index database.</summary>
    long GetIndexSizeBytes();

    /// <summary>Aggregate stats of the index, shown in the problem report.</summary>
    Task<IndexStats> GetIndexStatsAsync(CancellationToken ct = default);
}

/// <summary>
/// Lifecycle primitives for the on-disk SQLite store: path, connections and
/// schema setup.
/// </summary>
public interface ISqliteStore
{
    string DatabasePath { get; }

    /// <summary>
    /// Returns a new SqliteConnection, which is disposable, for the caller to use and close.
    /// </summary>
    Microsoft.Data.Sqlite.SqliteConnection OpenConnection();
    /// <summary>
    /// An async form of OpenConnection for callers that already run async code.
    /// </summary>
    Task<Microsoft.Data.Sqlite.SqliteConnection> OpenConnectionAsync(CancellationToken ct = default);

    Task EnsureSchemaUpToDateAsync(CancellationToken ct = default);
    /// <summary>
    /// Separate from the schema update, this check takes the id of an embedding model as a string.
    /// </summary>
    Task EnsureEmbeddingModelAsync(string modelId, CancellationToken ct = default);
}

/// <summary>
/// Why a file made it onto the skip list.
/// </summary>
public enum SkipReason
{
    /// <summary>Opened fine, but no text we could recover.</summary>
    NoText,

    /// <summary>We cannot open it to read it.</summary>
    PasswordProtected,

    /// <summary>Over the size ceiling, so it was skipped before being read.</summary>
    TooLarge,

    /// <summary>Every other failure — corrupt, unsupported, wrong version.</summary>
    CouldNotRead,

    /// <summary>Failed during this scan.</summary>
    FailedThisScan,

    /// <summary>A OneDrive cloud-only file that could not be read.</summary>
    CloudOnly,
}
