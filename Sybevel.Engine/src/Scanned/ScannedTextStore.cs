using Microsoft.Data.Sqlite;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Scanned;

/// <summary>
/// Scanned-page text, keyed by what the file reads as rather than where it is.
/// </summary>
/// <remarks>
/// <para>
/// What is kept is the text that was taken out, not the image, so reading the file again
/// does not read it again, and a copy or a rename of the file reads from here.
/// </para>
/// <para>
/// <see cref="ReaderVersion" /> invalidates rather than deletes: a
/// reading taken out one way does not serve a pass that would take it differently.
/// </para>
/// </remarks>
public sealed class ScannedTextStore : IScannedTextStore
{
    /// <summary>Bumped when a better reader comes along, so that readings it started go again.</summary>
    public const int ReaderVersion = 1;

    public static readonly TimeSpan OrphanGrace = TimeSpan.FromDays(3);

    readonly ISqliteStore _store;

    /// <summary>
    /// This removes unreferenced readings at once, with none of OrphanGrace's wait.
    /// </summary>
    public const string DeleteOrphansNowSql = "DELETE FROM scanned_pages WHERE content_hash NOT IN (SELECT content_hash FROM files)";

    public ScannedTextStore(ISqliteStore store) => _store = store;

    public async Task<IReadOnlyDictionary<int, string>> GetPagesAsync(string contentHash, CancellationToken ct = default)
    {
        var pages = new Dictionary<int, string>();
        // No hash means no readings, and no connection is opened.
        if (string.IsNullOrEmpty(contentHash)) return pages;

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Rows from another reader version are not returned, so Fill treats those pages as unread
        // until the upsert overwrites them.
        cmd.CommandText = "SELECT page_num, text FROM scanned_pages WHERE content_hash = @h AND reader_version = @v";
        cmd.Parameters.AddWithValue("@h", contentHash);
        cmd.Parameters.AddWithValue("@v", ReaderVersion);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            pages[reader.GetInt32(0)] = reader.GetString(1);

        return pages;
    }

    public async Task<bool> SavePageAsync(string contentHash, int pageNumber, string text,
        string? whileIndexed = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(contentHash);
        // Page 0 is allowed: it is the picture's AllPagesRead key.
        ArgumentOutOfRangeException.ThrowIfNegative(pageNumber);

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO scanned_pages(content_hash, page_num, text, reader_version, read_at)\r\n" +
            "SELECT @h, @p, @t, @v, @at\r\n" +
            // No path saves anyway; a path saves only while that file is still indexed.
            "WHERE @path IS NULL OR EXISTS (SELECT 1 FROM files WHERE path = @path)\r\n" +
            "ON CONFLICT(content_hash, page_num) DO UPDATE\r\n" +
            "  SET text = excluded.text, reader_version = excluded.reader_version, read_at = excluded.read_at";
        cmd.Parameters.AddWithValue("@h", contentHash);
        cmd.Parameters.AddWithValue("@p", pageNumber);
        // A null reading is stored as empty. It still marks the page as read.
        cmd.Parameters.AddWithValue("@t", text ?? "");
        cmd.Parameters.AddWithValue("@v", ReaderVersion);
        cmd.Parameters.AddWithValue("@at", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("@path", (object?)whileIndexed ?? DBNull.Value);

        var wrote = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // False only when a path was given and that file is no longer indexed. An update on
        // conflict still counts as a write.
        return wrote > 0;
    }

    /// <summary>
    /// Reclaims what no file in the index reads.
    /// </summary>
    /// <returns>The rows deleted.</returns>
    /// <remarks>
    /// A row whose hash no file has is marked; a marked row whose hash turns up again is
    /// unmarked, and only a row marked for longer than <see cref="OrphanGrace" /> is
    /// deleted.
    /// </remarks>
    public async Task<int> PruneOrphansAsync(CancellationToken ct = default)
    {
        // One timestamp serves both marking and the cutoff. A row marked by this call is always
        // newer than the cutoff, so it is not deleted in the same call.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        // One transaction, so marking and deleting see the same files table.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;

        cmd.CommandText =
            "UPDATE scanned_pages SET orphaned_at = NULL\r\n" +
            "WHERE orphaned_at IS NOT NULL AND content_hash IN (SELECT content_hash FROM files);\r\n" +
            "UPDATE scanned_pages SET orphaned_at = @now\r\n" +
            "WHERE orphaned_at IS NULL AND content_hash NOT IN (SELECT content_hash FROM files);";
        cmd.Parameters.AddWithValue("@now", now);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        cmd.CommandText = "DELETE FROM scanned_pages WHERE orphaned_at IS NOT NULL AND orphaned_at < @cutoff";
        // The cutoff is now minus 259200 seconds. The mark is the time of the prune that set it,
        // so a row goes on the first prune at least three days after that one.
        cmd.Parameters.AddWithValue("@cutoff", now - (long)OrphanGrace.TotalSeconds);
        var deleted = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        await tx.CommitAsync(ct).ConfigureAwait(false);
        return deleted;
    }
}
