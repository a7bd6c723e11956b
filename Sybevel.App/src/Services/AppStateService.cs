/*
 * Keeps the app's current screen in memory, and stores settings and the list of indexed folders in
 * the SQLite store behind ISqliteStore. Every database method opens its own connection, runs one
 * statement or one transaction, and disposes the connection, so calls share no connection state.
 * Settings are text key/value rows that are upserted by key. NavigateTo raises ScreenChanged only
 * on an actual change. Adding, removing or clearing folders raises FoldersChanged only after the
 * database work has finished. RemoveFolderAsync and ClearAllIndexedDataAsync run their deletes
 * inside a transaction, so a failure leaves that data as it was.
 */
using Sybevel.Engine.Storage;
using Microsoft.Extensions.Logging;

namespace Sybevel.App.Services;

public sealed class AppStateService
{
    private readonly ISqliteStore _store;
    private readonly ILogger<AppStateService> _logger;

    public AppStateService(ISqliteStore store, ILogger<AppStateService> logger)
    {
        _store = store;
        _logger = logger;
    }

    public event EventHandler<Screen>? ScreenChanged;
    public event EventHandler? FoldersChanged;

    public Screen CurrentScreen { get; private set; }

    public void NavigateTo(Screen screen)
    {
        // Selecting the current screen again does nothing and raises no event, so listeners see
        // only real transitions.
        if (this.CurrentScreen == screen) return;
        this.CurrentScreen = screen;
        this.ScreenChanged?.Invoke(this, screen);
    }

    public async Task<bool> IsFirstRunAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key='first_run_completed'";
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // A missing row gives null and counts as first run. A SQL NULL, or any text other than
        // "true" in some casing, also counts as first run. Only "true", "True", "TRUE" and so on
        // end it.
        return result is null || !string.Equals(result as string, "true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task MarkFirstRunCompleteAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // This upsert inserts the flag or overwrites an existing row and refreshes updated_at, so
        // calling it more than once is harmless.
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES('first_run_completed','true') ON CONFLICT(key) DO UPDATE SET value='true', updated_at=CURRENT_TIMESTAMP";
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> GetThemeAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key='theme_variant'";
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // When no theme is stored this returns an empty string rather than null, so callers must
        // treat "" as unset.
        return result as string ?? string.Empty;
    }

    public async Task SetThemeAsync(string variant, CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES('theme_variant', @v) ON CONFLICT(key) DO UPDATE SET value=@v, updated_at=CURRENT_TIMESTAMP";
        cmd.Parameters.AddWithValue("@v", variant);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> GetSettingAsync(string key, string fallback = "", CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key=@k";
        cmd.Parameters.AddWithValue("@k", key);
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // The fallback applies when the key has no row and also when the stored value isn't text,
        // such as a value SQLite returns as an integer.
        return result as string ?? fallback;
    }

    public async Task SetSettingAsync(string key, string value, CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // This is the same upsert as the fixed-key setters. The key is passed as a parameter, so
        // any key string is stored exactly as given.
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES(@k, @v) ON CONFLICT(key) DO UPDATE SET value=@v, updated_at=CURRENT_TIMESTAMP";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<bool> GetBoolSettingAsync(string key, bool fallback, CancellationToken ct = default)
    {
        var raw = await this.GetSettingAsync(key, "", ct).ConfigureAwait(false);
        // bool.TryParse ignores case, so the "True" and "False" written by SetBoolSettingAsync
        // read back correctly. An unset key reads as "" and returns fallback, as does any text
        // that isn't a boolean.
        return bool.TryParse(raw, out var parsed) ? parsed : fallback;
    }

    public Task SetBoolSettingAsync(string key, bool value, CancellationToken ct = default)
        => this.SetSettingAsync(key, value.ToString(), ct);

    public async Task<IReadOnlyList<string>> GetIndexedFoldersAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Disabled folders are left out. Ordering by added_at lists folders in the order they were
        // first added.
        cmd.CommandText = "SELECT path FROM indexed_folders WHERE enabled=1 ORDER BY added_at";
        var folders = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            folders.Add(reader.GetString(0));
        return folders;
    }

    public async Task AddFolderAsync(string path, CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Adding a path that already exists only re-enables it. Its original added_at and
        // scan_status are kept, so it keeps its place in GetIndexedFoldersAsync.
        cmd.CommandText = @"INSERT INTO indexed_folders(path, enabled, added_at, scan_status)
VALUES(@p, 1, @t, 'pending')
ON CONFLICT(path) DO UPDATE SET enabled=1";
        cmd.Parameters.AddWithValue("@p", path);
        cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // This is raised after the write completes. Because of ConfigureAwait(false) it may fire
        // on a thread-pool thread, so UI handlers must marshal to the UI thread.
        this.FoldersChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveFolderAsync(string path, CancellationToken ct = default)
    {
        // Files under this folder may also live under an enabled sub-folder that is indexed as its
        // own root; those are kept.
        var trimmed = path.TrimEnd('\\', '/');                    // "C:" stays "C:" (drive root)
        // On Windows, "D:\Docs\" trims to "D:\Docs" and gives the prefix "D:\Docs\". So
        // "D:\Docs\a.txt" matches, but "D:\Docs2\a.txt" does not.
        var prefix = trimmed + Path.DirectorySeparatorChar;        // "C:\" for drive roots

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);

        // One transaction covers all three deletes. If any of them throws, disposing the
        // uncommitted transaction rolls them all back and no event is raised.
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        // A file is removed when it lives at or under this folder AND no enabled sub-folder still covers it.
        await using (var deleteFiles = conn.CreateCommand())
        {
            deleteFiles.Transaction = tx;
            // The subquery skips the folder being removed and normalises every other enabled
            // folder with rtrim plus the separator. With "D:\Docs\Work" enabled, removing
            // "D:\Docs" keeps "D:\Docs\Work\b.txt". The NOCASE collation applies to this
            // sub-folder comparison.
            deleteFiles.CommandText = @"DELETE FROM files
WHERE (path = @folder OR substr(path, 1, length(@prefix)) = @prefix)
  AND NOT EXISTS (
      SELECT 1 FROM indexed_folders f
      WHERE f.enabled = 1 AND f.path <> @p
        AND substr(files.path, 1, length(rtrim(f.path, '\/')) + 1) = (rtrim(f.path, '\/') || @sep) COLLATE NOCASE)";
            deleteFiles.Parameters.AddWithValue("@folder", trimmed);
            deleteFiles.Parameters.AddWithValue("@prefix", prefix);
            deleteFiles.Parameters.AddWithValue("@p", path);
            deleteFiles.Parameters.AddWithValue("@sep", Path.DirectorySeparatorChar.ToString());
            await deleteFiles.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Prune content no longer referenced by any file.
        await using (var deletePages = conn.CreateCommand())
        {
            deletePages.Transaction = tx;
            // This must run after the file delete, because it drops cached pages whose
            // content_hash no longer appears in files.
            deletePages.CommandText = "DELETE FROM scanned_pages WHERE content_hash NOT IN (SELECT content_hash FROM files)";
            await deletePages.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using (var deleteFolder = conn.CreateCommand())
        {
            deleteFolder.Transaction = tx;
            // This uses the path exactly as passed, not the trimmed form, so it removes the row
            // only when the caller passes the same string that was added.
            deleteFolder.CommandText = "DELETE FROM indexed_folders WHERE path=@p";
            deleteFolder.Parameters.AddWithValue("@p", path);
            await deleteFolder.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Removed folder and wiped its indexed data: {Path}", path);
        this.FoldersChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task ClearAllIndexedDataAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);

        // The transaction is disposed at the end of this block, before VACUUM runs on the same
        // connection.
        await using (var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false))
        {
            // scanned_pages is the content-hash cache; it is cleared along with the files so the
            // next scan re-processes everything.
            foreach (var sql in new[]
            {
                "DELETE FROM files",
                "DELETE FROM scanned_pages",
                "DELETE FROM indexing_jobs",
                "UPDATE indexed_folders SET scan_status='pending', last_scanned_at=NULL",
                "INSERT INTO chunks_fts(chunks_fts) VALUES('delete-all')",
            })
            {
                // The statements run in order inside the transaction. 'delete-all' is the FTS5
                // command that empties the chunks_fts full-text index.
                await ExecAsync(conn, tx, sql, ct).ConfigureAwait(false);
            }

            // Recreate the vector table from its stored definition only if it exists. A failed recreate
            // rolls back, so the clear stays atomic.
            var create = await ScalarAsync(conn, tx, "SELECT sql FROM sqlite_master WHERE name='chunk_vectors'", ct).ConfigureAwait(false);
            // After the DROP, the stored CREATE text is run again, which leaves an empty
            // chunk_vectors table with the same definition. When the table is absent the query
            // returns null and this step is skipped.
            if (!string.IsNullOrEmpty(create))
            {
                await ExecAsync(conn, tx, "DROP TABLE chunk_vectors", ct).ConfigureAwait(false);
                await ExecAsync(conn, tx, create!, ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        // Reclaim the freed pages from the main file and truncate the now-large -wal. Not atomic (VACUUM
        // cannot run in the transaction above). Best effort: the index is already cleared.
        try
        {
            await ExecAsync(conn, null, "VACUUM", ct).ConfigureAwait(false);
            // TRUNCATE checkpoints the write-ahead log into the main file and resets the -wal file
            // to zero bytes.
            await ExecAsync(conn, null, "PRAGMA wal_checkpoint(TRUNCATE)", ct).ConfigureAwait(false);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            _logger.LogWarning(ex, "Index cleared, but compacting the database file failed");
        }

        _logger.LogInformation("Cleared all indexed file data");
        this.FoldersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null tx runs the statement outside any transaction, as VACUUM and the checkpoint need.
    /// </summary>
    private static async Task ExecAsync(Microsoft.Data.Sqlite.SqliteConnection conn, Microsoft.Data.Sqlite.SqliteTransaction? tx, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task<string?> ScalarAsync(Microsoft.Data.Sqlite.SqliteConnection conn, Microsoft.Data.Sqlite.SqliteTransaction? tx, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // This returns null both when no row comes back and when the value isn't a string.
        return result as string;
    }
}
