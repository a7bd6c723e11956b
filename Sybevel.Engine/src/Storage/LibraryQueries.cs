/*
 * Answers read-only questions about the library from the SQLite store, opening one connection per
 * call. Folder summaries and the skipped-files report both walk the enabled roots returned by
 * ReadRootsAsync. The skipped report merges the per-file verdicts stored in the database with the
 * per-root issues this session's scan log holds in memory. Index size comes from the database
 * files on disk, while the stats combine per-extension counts, row counts of three tables and two
 * rows chosen from the indexing job history.
 */
using Microsoft.Data.Sqlite;
using Sybevel.Engine.Indexing;

namespace Sybevel.Engine.Storage;

/// <summary>
/// Reads what the library holds: folder summaries, file counts, skipped files (the stored
/// verdicts plus this session's <see cref="ScanIssueLog"/>), the index size and its totals.
/// </summary>
public sealed class LibraryQueries : ILibraryQueries
{
    private readonly ISqliteStore _store;
    private readonly ScanIssueLog _scanIssues;

    public LibraryQueries(ISqliteStore store, ScanIssueLog scanIssues)
    {
        _store = store;
        _scanIssues = scanIssues;
    }

    public async Task<IReadOnlyList<RootFolderSummary>> GetFolderSummariesAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        var roots = await ReadRootsAsync(conn, ct).ConfigureAwait(false);
        var summaries = new List<RootFolderSummary>(roots.Count);
        // Each root gets its own grouped query, scoped to the root by the shared path filter.
        foreach (var (root, lastScanned) in roots)
        {
            // Files per directory under the root; each direct child sums its whole tree.
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT f.parent_dir, COUNT(*) FROM files f WHERE {PathScope.SqlFilter} GROUP BY f.parent_dir";
            PathScope.Bind(cmd, root);
            // The trailing separator means a directory counts as a child only when it lies below
            // the root. Example: rows (root, 2), (root\A, 3), (root\A\B, 4) give a total of 9 and
            // one child A with 7.
            var prefix = PathScope.Normalize(root) + Path.DirectorySeparatorChar;
            var total = 0;
            // Case-insensitive, so two directories whose names differ only in case are summed as
            // one child.
            var children = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    var dir = reader.GetString(0);
                    var count = reader.GetInt32(1);
                    total += count;
                    // Files sitting directly in the root add to the total but to no child.
                    if (!dir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // The first segment after the prefix names the direct child that the whole
                    // subtree rolls up into.
                    var child = dir[prefix.Length..].Split(Path.DirectorySeparatorChar)[0];
                    children[child] = children.GetValueOrDefault(child) + count;
                }
            }
            summaries.Add(new RootFolderSummary(root, total, lastScanned,
                children.Select(c => new SubFolderSummary(prefix + c.Key, c.Key, c.Value)).ToList()));
        }
        return summaries;
    }

    public async Task<int> CountFilesAsync(string folderPath, bool includeSubfolders = true, CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        if (includeSubfolders)
        {
            cmd.CommandText = $"SELECT COUNT(*) FROM files f WHERE {PathScope.SqlFilter}";
            PathScope.Bind(cmd, folderPath);
        }
        else
        {
            // Without subfolders, the folder's own files are matched by exact parent_dir against
            // the normalized path.
            cmd.CommandText = "SELECT COUNT(*) FROM files WHERE parent_dir = @dir";
            cmd.Parameters.AddWithValue("@dir", PathScope.Normalize(folderPath));
        }
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    public async Task<SkippedFilesReport> GetSkippedFilesAsync(CancellationToken ct = default)
    {
        // Collects paths per reason; the local Add creates a reason's list the first time that
        // reason is seen.
        var byReason = new Dictionary<SkipReason, List<string>>();
        void Add(SkipReason reason, string path)
        {
            if (!byReason.TryGetValue(reason, out var list)) byReason[reason] = list = [];
            list.Add(path);
        }

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (var cmd = conn.CreateCommand())
        {
            // Duplicates are searchable through their original, and files whose scanned pages are
            // still waiting to be read have not had their verdict yet.
            cmd.CommandText = """
                SELECT path, error FROM files
                WHERE (error IS NOT NULL AND error != 'duplicate')
                   OR (error IS NULL AND chunk_count = 0 AND scan_pending = 0)
                ORDER BY path
                """;
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // A NULL error here can only come from the branch with no chunks, so it means no
                // text was found. Any error string other than the two named ones, such as
                // "unreadable", is reported as could-not-read.
                var reason = reader.IsDBNull(1) ? SkipReason.NoText : reader.GetString(1) switch
                {
                    "too_large" => SkipReason.TooLarge,
                    "encrypted" => SkipReason.PasswordProtected,
                    _ => SkipReason.CouldNotRead,
                };
                Add(reason, reader.GetString(0));
            }
        }

        // Files of unsupported types are only counted, never listed by path.
        var unsupported = 0;
        foreach (var (root, _) in await ReadRootsAsync(conn, ct).ConfigureAwait(false))
        {
            // Session issues come after the stored verdicts, so within a reason the database paths
            // come first, in path order.
            foreach (var path in _scanIssues.GetFailures(root)) Add(SkipReason.FailedThisScan, path);
            foreach (var path in _scanIssues.GetCloudOnly(root)) Add(SkipReason.CloudOnly, path);
            unsupported += _scanIssues.GetUnsupportedCount(root);
        }

        // Groups follow the numeric order of the SkipReason values, not the order in which reasons
        // were first met.
        var groups = byReason.OrderBy(g => g.Key)
            .Select(g => new SkipGroup(g.Key, g.Value))
            .ToList();
        return new SkippedFilesReport(groups, unsupported);
    }

    public long GetIndexSizeBytes()
    {
        long total = 0;
        // Counts the main database file plus the -wal and -shm files beside it, skipping any that
        // do not exist.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var file = new FileInfo(_store.DatabasePath + suffix);
            if (file.Exists) total += file.Length;
        }
        return total;
    }

    public async Task<IndexStats> GetIndexStatsAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);

        var types = new List<ExtensionCount>();
        await using (var cmd = conn.CreateCommand())
        {
            // Only files that produced at least one chunk are counted; the most common extensions
            // come first, with ties broken by extension.
            cmd.CommandText = """
                SELECT extension, COUNT(*) FROM files WHERE chunk_count > 0
                GROUP BY extension ORDER BY COUNT(*) DESC, extension
                """;
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                types.Add(new ExtensionCount(reader.GetString(0), reader.GetInt32(1)));
        }

        var passages = await CountAsync(conn, "SELECT COUNT(*) FROM chunks", ct).ConfigureAwait(false);
        var withAi = await CountAsync(conn, "SELECT COUNT(*) FROM chunk_vectors", ct).ConfigureAwait(false);
        var scanned = await CountAsync(conn, "SELECT COUNT(*) FROM scanned_pages", ct).ConfigureAwait(false);
        // The biggest run is the one that indexed the most files, the newer winning a tie; the
        // last run is the newest by start time, with id breaking ties.
        var biggest = await ReadRunAsync(conn, "indexed_files DESC, started_at DESC", ct).ConfigureAwait(false);
        var last = await ReadRunAsync(conn, "started_at DESC, id DESC", ct).ConfigureAwait(false);
        return new IndexStats(types, passages, withAi, scanned, biggest, last);
    }

    /// <summary>Enabled roots in the order they were added.</summary>
    private static async Task<List<(string Path, long? LastScannedAt)>> ReadRootsAsync(SqliteConnection conn, CancellationToken ct)
    {
        var roots = new List<(string, long?)>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT path, last_scanned_at FROM indexed_folders WHERE enabled = 1 ORDER BY added_at";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            roots.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetInt64(1)));
        return roots;
    }

    private static async Task<int> CountAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    private static async Task<IndexRun?> ReadRunAsync(SqliteConnection conn, string orderBy, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"SELECT started_at, completed_at, indexed_files, failed_files, status FROM indexing_jobs ORDER BY {orderBy} LIMIT 1";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An empty job history gives null rather than a run.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return null;
        return new IndexRun(reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetInt64(1),
            reader.GetInt32(2), reader.GetInt32(3), reader.GetString(4));
    }
}
