using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Reflection;

namespace Sybevel.Engine.Storage;

public sealed class SqliteStore : ISqliteStore
{
    /// <summary>
    /// Throws on null options, and a null DataDirectory falls back to AppPaths.DataDirectory.
    /// CreateDirectory does nothing if the directory already exists, and it runs before migration
    /// so the destination folder is there when files are moved in.
    /// </summary>
    public SqliteStore(IOptions<SybevelOptions> options, ILogger<SqliteStore> logger)
    {
        ArgumentNullException.ThrowIfNull(options);

        _logger = logger;
        var dataDir = options.Value.DataDirectory ?? AppPaths.DataDirectory;
        Directory.CreateDirectory(dataDir);

        // One-time migration: older builds kept the database under another
        // name or under exe-relative data/, so move the database (and its WAL
        // files) across once. Sandboxed hosts skip this.
        if (AppPaths.SandboxRoot is null)
            MigrateDatabaseIfNeeded(dataDir);

        // DatabasePath is set after migration; MigrateDatabaseIfNeeded builds its own destination
        // path and does not read this property.
        DatabasePath = Path.Combine(dataDir, "sybevel.db");
    }

    /// <summary>
    /// Steps run in order: stale sidecars are removed, an existing sybevel.db ends the search, then
    /// the old name in the same directory is tried, then the exe-relative data folder. Exceptions
    /// are logged and swallowed, so the constructor does not fail here and the store starts with
    /// whatever the directory holds.
    /// </summary>
    private void MigrateDatabaseIfNeeded(string newDataDir)
    {
        try
        {
            var newDb = Path.Combine(newDataDir, "sybevel.db");

            // Stale WAL/SHM sidecars with no main database would be replayed
            // on first open; remove them and start fresh.
            if (!File.Exists(newDb))
            {
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var sidecar = newDb + suffix;
                    if (File.Exists(sidecar))
                    {
                        _logger.LogWarning("Removing stale database sidecar {File}", sidecar);
                        File.Delete(sidecar);
                    }
                }
            }

            if (File.Exists(newDb)) return; // already migrated

            // A pre-rename database in the same directory.
            if (TryMoveDatabase(Path.Combine(newDataDir, "smartsearch.db"), newDb)) return;

            // Full paths are compared with trailing separators trimmed and case ignored. If the
            // legacy folder is the data directory itself, the same-directory attempt above has
            // already covered it.
            var legacyDir = Path.Combine(AppContext.BaseDirectory, "data");
            if (string.Equals(
                Path.GetFullPath(legacyDir).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(newDataDir).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) return;
            // The result is not needed because nothing follows either way.
            TryMoveDatabase(Path.Combine(legacyDir, "smartsearch.db"), newDb);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Database migration failed (continuing with empty data dir)");
        }
    }

    // Moves a pre-rename database (same version, old filename) if present.
    // Returns true when a migration was performed.
    private bool TryMoveDatabase(string srcDb, string dstDb)
    {
        // Returns false without touching any file when the source is absent or a destination
        // database already exists.
        if (!File.Exists(srcDb) || File.Exists(dstDb)) return false;

        // The checkpoint folds the WAL into the main file and the pool is cleared so the files can
        // be moved. If the checkpoint fails, the sidecars are moved unchanged alongside the main
        // file.
        CheckpointAndClose(srcDb);
        // The main file moves last, so "sybevel.db" at the destination appears only after its
        // sidecars. The "already migrated" check relies on that file.
        foreach (var ext in new[] { "-wal", "-shm", "" })
        {
            var src = srcDb + ext;
            if (File.Exists(src)) File.Move(src, dstDb + ext);
        }
        _logger.LogInformation("Migrated database {Src} to {Dst}", srcDb, dstDb);
        return true;
    }

    private void CheckpointAndClose(string legacyDb)
    {
        SqliteConnection? conn = null;
        try
        {
            conn = new SqliteConnection(ConnectionStringFor(legacyDb));
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not checkpoint legacy WAL before migration; moving files as-is");
        }
        finally
        {
            conn?.Dispose();
            ClearPool(legacyDb);
        }
    }

    public string DatabasePath { get; }
    private readonly ILogger<SqliteStore> _logger;

    /// <summary>
    /// Only the path goes into the connection string, so connections to one path share a pool, and
    /// ClearPool reaches it by building the identical string.
    /// </summary>
    private static string ConnectionStringFor(string databasePath) =>
        $"Data Source={databasePath}";

    // Every pooled connection holds its own handle on the file, so dropping
    // the pool is what actually unlocks database + WAL sidecars on Windows.
    public static void ClearPool(string databasePath) =>
        Microsoft.Data.Sqlite.SqliteConnection.ClearPool(new Microsoft.Data.Sqlite.SqliteConnection(ConnectionStringFor(databasePath)));

    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(ConnectionStringFor(DatabasePath));
        connection.EnableExtensions(true);
        connection.Open();
        try { SqliteVectorExtensions.LoadVector(connection); FtsText.Register(connection); ExecutePragmas(connection); }
        catch { connection.Dispose(); throw; }
        return connection;
    }

    /// <summary>
    /// Same setup order as OpenConnection; only opening and disposal on failure are asynchronous.
    /// </summary>
    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken ct = default)
    {
        var connection = new SqliteConnection(ConnectionStringFor(DatabasePath));
        connection.EnableExtensions(true);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        try
        {
            SqliteVectorExtensions.LoadVector(connection);
            FtsText.Register(connection);
            ExecutePragmas(connection);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false); throw;
        }
        return connection;
    }

    /// <summary>
    /// Version N means the first N entries of OrderedMigrations are applied, so loop index i runs
    /// migration i+1. Example: a database at version 4 gets a v4 backup and then runs 0005 and
    /// 0006. A new database at version 0 gets no backup, and one at version 6 runs nothing.
    /// </summary>
    public async Task EnsureSchemaUpToDateAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        var current = GetCurrentSchemaVersion(conn);
        var assembly = typeof(SqliteStore).Assembly;

        // Keep a copy of the index before it gets upgraded: one version back
        // per database name, so storage stays bounded, and if the upgrade
        // itself fails the old copy is already in place.
        if (current > 0 && current < OrderedMigrations.Length)
            BackUpBeforeUpgrade(conn, current);

        for (var i = current; i < OrderedMigrations.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var migrationName = OrderedMigrations[i];
            var sql = LoadEmbeddedSql(assembly, migrationName);

            // Disposal rolls back an uncommitted transaction, so a failing script undoes only its
            // own step and leaves earlier migrations committed.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            // Race guard: a concurrent migration may have advanced the
            // schema between the read above and acquiring the write lock,
            // so skip a version that is already applied.
            await using (var check = conn.CreateCommand())
            {
                check.Transaction = tx;
                check.CommandText =
                    "SELECT name FROM sqlite_master WHERE type='table' AND name='schema_version'";
                if (await check.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null)
                {
                    check.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version";
                    var applied = Convert.ToInt32(await check.ExecuteScalarAsync(ct).ConfigureAwait(false));
                    // applied >= i + 1 means migration i is already present. The loop then
                    // continues with the next index rather than rereading the version.
                    if (applied >= i + 1)
                    {
                        await tx.RollbackAsync(ct).ConfigureAwait(false);
                        continue;
                    }
                }
            }

            _logger.LogInformation("Applying migration {Migration}", migrationName);
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            // The whole script runs as one command, with all of its statements executed inside the
            // transaction.
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Example: "sybevel.db" at version 3 gives "sybevel.db.backup-v3".
    /// </summary>
    public static string BackupPathFor(string databasePath, int schemaVersion) =>
        $"{databasePath}.backup-v{schemaVersion}";

    /// <summary>
    /// SQLite's online backup writes to a temp file, which is then renamed over any existing
    /// backup, so a file under the final name is a finished copy. Pooling is off for the
    /// destination so its handle is released when the using block ends, before the move. A failure
    /// logs, removes the temp file and returns, and the upgrade goes on.
    /// </summary>
    private void BackUpBeforeUpgrade(SqliteConnection conn, int fromVersion)
    {
        var backup = BackupPathFor(DatabasePath, fromVersion);
        var temp = backup + ".tmp";
        try
        {
            // File.Delete does not throw when the file is absent.
            File.Delete(temp); // stale temp from an interrupted attempt
            using (var dest = new SqliteConnection($"Data Source={temp};Pooling=False"))
            {
                dest.Open();
                conn.BackupDatabase(dest);
            }
            File.Move(temp, backup, overwrite: true);

            // Retention: one version back per database name — the index is
            // rebuildable from the source documents, so old format generations
            // would only accumulate.
            foreach (var old in Directory.EnumerateFiles(
                Path.GetDirectoryName(DatabasePath)!,
                Path.GetFileName(DatabasePath) + ".backup-v*"))
            {
                // The backup just written is kept, and temporary files are left alone. With
                // DatabasePath "sybevel.db" and fromVersion 3, "sybevel.db.backup-v3" stays and
                // "sybevel.db.backup-v1" is deleted.
                if (string.Equals(old, backup, StringComparison.OrdinalIgnoreCase)) continue;
                // The backup-v* pattern also matches temp names such as
                // "sybevel.db.backup-v3.tmp".
                if (old.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                File.Delete(old);
            }

            _logger.LogInformation("Kept a copy of the version {Version} index at {Backup}", fromVersion, backup);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not keep a copy of the index before upgrading; upgrading anyway");
            // Cleanup errors are ignored so the original warning stands and the upgrade still
            // proceeds.
            try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// A missing row, or a value that is not a string, gives null, which never equals the non-blank
    /// modelId. The first call on a new database therefore clears chunk_vectors and records the
    /// model. The delete and the setting write share one transaction, so both take effect or
    /// neither does.
    /// </summary>
    public async Task EnsureEmbeddingModelAsync(string modelId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);

        await using var read = conn.CreateCommand();
        read.CommandText = "SELECT value FROM settings WHERE key='embedding_model'";
        var recorded = await read.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;

        if (!string.Equals(recorded, modelId, StringComparison.Ordinal))
        {
            _logger.LogWarning("Embedding model changed ({Old} → {New}) — clearing dense vectors for re-embed.",
                string.IsNullOrEmpty(recorded) ? "<unset>" : recorded, modelId);
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            {
                await using var delCmd = conn.CreateCommand();
                delCmd.Transaction = tx;
                delCmd.CommandText = "DELETE FROM chunk_vectors;";
                await delCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            {
                await using var setCmd = conn.CreateCommand();
                setCmd.Transaction = tx;
                setCmd.CommandText =
                    "INSERT INTO settings(key, value) VALUES('embedding_model', @m) " +
                    "ON CONFLICT(key) DO UPDATE SET value=@m, updated_at=CURRENT_TIMESTAMP";
                setCmd.Parameters.AddWithValue("@m", modelId);
                await setCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns 0 both when the schema_version table is missing and when it is empty, and
    /// EnsureSchemaUpToDateAsync treats either case as a new database.
    /// </summary>
    private static int GetCurrentSchemaVersion(SqliteConnection conn)
    {
        using (var check = conn.CreateCommand())
        {
            check.CommandText =
                "SELECT name FROM sqlite_master WHERE type='table' AND name='schema_version'";
            if (check.ExecuteScalar() is null) return 0;
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static void ExecutePragmas(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = PragmasSql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The error lists every embedded resource name, so a mismatched logical name can be spotted.
    /// </summary>
    private static string LoadEmbeddedSql(Assembly asm, string logicalName)
    {
        using var ms = asm.GetManifestResourceStream(logicalName)
            ?? throw new InvalidOperationException(
                $"Migration resource '{logicalName}' not found. " +
                $"Available: {string.Join(", ", asm.GetManifestResourceNames())}");
        using var sr = new StreamReader(ms);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Applied on each opened connection, because settings such as foreign_keys hold only for one
    /// connection. A negative cache_size counts KiB, so -64000 is about 64 MB. mmap_size is 256
    /// MiB, and busy_timeout waits up to 5000 ms for a lock.
    /// </summary>
    private const string PragmasSql = """
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;
PRAGMA foreign_keys = ON;
PRAGMA cache_size = -64000;
PRAGMA mmap_size = 268435456;
PRAGMA temp_store = MEMORY;
PRAGMA busy_timeout = 5000;
""";
    /// <summary>
    /// Array position fixes the schema version: the entry at index i is version i+1. Appending
    /// keeps existing databases valid, while inserting or reordering would assign versions to
    /// different scripts.
    /// </summary>
    private static readonly string[] OrderedMigrations =
    [
        "0001_initial.sql",
        "0002_add_source.sql",
        "0003_last_error_msg.sql",
        "0004_license.sql",
        "0005_scanned_pages.sql",
        "0006_fts_scripts.sql",
    ];
}
