/*
 * Stores the paid licence and the trial record as protected, base64-encoded JSON. The licence
 * lives only in a per-user settings row, while the trial is kept both in that table and in a
 * machine-scope marker file. ReadAsync and ReadMarkerFile turn a missing, undecryptable or
 * unparseable value into null, so callers just see "no record". The write helpers return false
 * when protection is unavailable. GetTrialAsync merges the two trial copies and SetTrialAsync
 * writes both. Clearing the licence blanks its row to an empty string, which ReadAsync treats as
 * absent.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Licensing;

/// <summary>
/// Persists <see cref="ProToken"/> and <see cref="TrialRecord"/> as protected blobs in the shared
/// SQLite <b>settings</b> table and the <b>machine-scope</b> trial marker file (<c>&lt;MarkerDirectory&gt;/trial.dat</c>),
/// via <see cref="ISecretProtector"/>: <c>lic_pro</c> and <c>lic_trial</c> rows are protected under
/// current-user scope; <c>trial.dat</c> carries the trial record under machine scope.
/// </summary>
/// <remarks>
/// Trial state from both sources is merged: the record with the EARLIER
/// <see cref="TrialRecord.StartedUtc"/> is kept, with the LATER <see cref="TrialRecord.HighWaterUtc"/>
/// of the two.
/// </remarks>
public sealed class LicenseStore : ILicenseStore
{
    private const string ProKey = "lic_pro";
    private const string TrialKey = "lic_trial";
    private const string MarkerFileName = "trial.dat";

    private readonly ISqliteStore _store;
    private readonly ISecretProtector _protector;
    private readonly ILogger<LicenseStore> _log;
    private readonly string _markerDirectory;

    public LicenseStore(ISqliteStore store, ISecretProtector protector, IOptions<SybevelOptions> options, ILogger<LicenseStore> log)
    {
        _store = store;
        _protector = protector;
        _log = log;
        // A configured MachineMarkerDirectory takes precedence; null falls back to the AppPaths
        // default.
        _markerDirectory = options.Value.MachineMarkerDirectory ?? AppPaths.MachineMarkerDirectory;
    }

    public async Task<TrialRecord?> GetTrialAsync(CancellationToken ct = default)
    {
        // Merge both sources (DB row + machine marker file) so that clearing the per-user data
        // cannot reset the trial — the marker file is machine-scoped and survives.
        var fromDb = await ReadAsync<TrialRecord>(TrialKey, ct).ConfigureAwait(false);
        // The file is read even when the row exists, so that a deleted or unreadable row cannot
        // hide an earlier trial start kept in the file.
        var fromFile = ReadMarkerFile();

        // With one source missing the other is returned unchanged; with both missing the result is
        // null.
        if (fromDb is null) return fromFile;
        if (fromFile is null) return fromDb;

        // The earlier start wins; the more-advanced high-water mark is kept across both sources.
        var early = fromFile.StartedUtc <= fromDb.StartedUtc ? fromFile : fromDb;
        // Example: file started day 1 with high-water day 5, row started day 3 with high-water day
        // 10, giving start day 1 and high-water day 10. On equal starts the file copy is chosen.
        var highWater = fromFile.HighWaterUtc >= fromDb.HighWaterUtc ? fromFile.HighWaterUtc : fromDb.HighWaterUtc;
        // Only HighWaterUtc is taken from the other record; every other field, activation token
        // included, comes from the earlier-started one.
        return early with { HighWaterUtc = highWater };
    }

    public async Task<bool> SetTrialAsync(TrialRecord record, CancellationToken ct = default)
    {
        // Both writes are attempted, and a failed row write does not stop the file write.
        var dbOk = await WriteAsync(TrialKey, record, ct).ConfigureAwait(false);
        var fileOk = WriteMarkerFile(record);
        if (!dbOk && !fileOk)
        {
            _log.LogWarning("Trial marker could not be written to any location.");
        }
        else if (!dbOk || !fileOk)
        {
            _log.LogWarning("Trial marker written to only one location (db={Db}, file={File}).",
                dbOk, fileOk);
        }
        // One surviving copy is enough, because GetTrialAsync accepts either source on its own.
        return dbOk || fileOk;
    }

    private TrialRecord? ReadMarkerFile()
    {
        try
        {
            var path = Path.Combine(_markerDirectory, MarkerFileName);
            // A missing file is the normal "no machine marker" case, not an error.
            if (!File.Exists(path)) return null;

            var b64 = File.ReadAllText(path);
            var bytes = Convert.FromBase64String(b64);
            var plain = _protector.Unprotect(bytes, SecretScope.Machine);
            if (plain is null)
            {
                _log.LogWarning("Machine trial marker could not be decrypted on this machine.");
                return null;
            }
            // The decrypted bytes are parsed directly as UTF-8 JSON, matching SerializeToUtf8Bytes
            // in WriteMarkerFile.
            return JsonSerializer.Deserialize<TrialRecord>(plain);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or JsonException)
        {
            // Only I/O, access, base64 and JSON failures are swallowed here; any other exception
            // propagates to the caller.
            _log.LogWarning(ex, "Machine trial marker could not be read; ignoring it.");
            return null;
        }
    }

    private bool WriteMarkerFile(TrialRecord record)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(record);
            var bytes = _protector.Protect(json, SecretScope.Machine);
            // When protection is unavailable the existing file is left untouched and the write
            // counts as failed.
            if (bytes is null) return false;

            // Creates the marker directory on first use; this does nothing if it already exists.
            Directory.CreateDirectory(_markerDirectory);
            var path = Path.Combine(_markerDirectory, MarkerFileName);
            // Replaces the whole file, so the marker only ever holds the latest record.
            File.WriteAllText(path, Convert.ToBase64String(bytes));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Machine trial marker could not be written.");
            return false;
        }
    }

    public Task<ProToken?> GetProTokenAsync(CancellationToken ct = default) =>
        ReadAsync<ProToken>(ProKey, ct);

    public Task<bool> SetProTokenAsync(ProToken token, CancellationToken ct = default) =>
        WriteAsync(ProKey, token, ct);

    public async Task ClearProTokenAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO settings(key, value) VALUES(@k, '') ON CONFLICT(key) DO UPDATE SET value='', updated_at=CURRENT_TIMESTAMP";
        cmd.Parameters.AddWithValue("@k", ProKey);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private async Task<T?> ReadAsync<T>(string key, CancellationToken ct) where T : class
    {
        string? stored;
        await using (var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false))
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT value FROM settings WHERE key=@k";
            cmd.Parameters.AddWithValue("@k", key);
            // With no matching row ExecuteScalarAsync yields null, and the "as string" cast maps
            // that and any non-string value to null.
            stored = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
        }
        // An empty string is the blanked state left by ClearProTokenAsync.
        if (string.IsNullOrEmpty(stored)) return null;

        try
        {
            var bytes = Convert.FromBase64String(stored);
            // Protected under current-user scope, so a blob written by another user or machine can
            // fail to decrypt here.
            var plain = _protector.Unprotect(bytes, SecretScope.CurrentUser);
            if (plain is null)
            {
                _log.LogWarning("License blob '{Key}' could not be decrypted on this user/machine.", key);
                return null;
            }
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            _log.LogWarning(ex, "License blob '{Key}' is corrupt or unparseable; ignoring.", key);
            return null;
        }
    }

    private async Task<bool> WriteAsync<T>(string key, T value, CancellationToken ct)
    {
        // The value is serialized to JSON, UTF-8 encoded, protected and then base64 encoded;
        // ReadAsync undoes these steps in reverse order.
        var json = JsonSerializer.Serialize(value);
        var bytes = _protector.Protect(Encoding.UTF8.GetBytes(json), SecretScope.CurrentUser);
        if (bytes is null)
        {
            _log.LogWarning("Secret protection unavailable — license blob '{Key}' not persisted.", key);
            return false;
        }
        var stored = Convert.ToBase64String(bytes);

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO settings(key, value) VALUES(@k, @v) ON CONFLICT(key) DO UPDATE SET value=@v, updated_at=CURRENT_TIMESTAMP";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", stored);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return true;
    }
}
