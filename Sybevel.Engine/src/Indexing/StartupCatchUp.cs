using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Mime;
using Sybevel.Engine.Scanned;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Brings the index up to date with what changed on disk while nothing was watching: each folder is walked and compared
/// with the index, changed files are indexed again and vanished ones removed. A large batch is handed to the queue instead
/// of being indexed inline.
/// </summary>
public sealed class StartupCatchUp : IStartupCatchUp
{
    /// <summary>Past this many changed files (pictures not counted), the work is queued instead of indexed inline.</summary>
    public const int QuietLimit = 100;

    private static readonly MimeTypeResolver Mime = new();

    private readonly IFileWalker _walker;
    private readonly ISqliteStore _store;
    private readonly IIndexService _index;
    private readonly IIndexQueueService _queue;
    private readonly ScanIssueLog _scanIssues;
    private readonly ILogger<StartupCatchUp> _logger;

    public StartupCatchUp(
        IFileWalker walker,
        ISqliteStore store,
        IIndexService index,
        IIndexQueueService queue,
        ScanIssueLog scanIssues,
        ILogger<StartupCatchUp> logger)
    {
        _walker = walker;
        _store = store;
        _index = index;
        _queue = queue;
        _scanIssues = scanIssues;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        var started = Stopwatch.StartNew();
        // Exclusions are loaded once per run and shared by every root, so a change to them made
        // mid-run applies only from the next run.
        var exclusions = await IndexService.LoadExclusionsAsync(_store, ct).ConfigureAwait(false);
        var total = 0;

        // The roots are read in full before any walking, so that query's connection is closed
        // before the first folder is walked.
        var roots = await ReadFinishedRootsAsync(ct).ConfigureAwait(false);
        foreach (var root in roots)
        {
            try
            {
                total += await CatchUpAsync(root, exclusions, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it ends the whole run, instead of being logged as
                // one root's failure and moving on to the next.
                throw;
            }
            catch (Exception ex)
            {
                // One vanished or unreachable root must not stop the ones after it being checked.
                _logger.LogError(ex, "Startup check failed for {Root}", root);
            }
        }

        _logger.LogInformation(
            "Startup check: {Count} file(s) caught up in {Ms} ms", total, started.ElapsedMilliseconds);
        return total;
    }

    /// <inheritdoc />
    public async Task<int> RunAsync(string root, CancellationToken ct = default)
    {
        // Same busy test as ReadFinishedRootsAsync, so a requested check never walks a folder the
        // queue is already going through.
        if (_queue.GetState(root).Status is FolderQueueStatus.Scanning)
        {
            return 0;  // Busy. The run it's part of brings back anything that was missed.
        }

        // A folder no longer indexed, or disabled, has nothing to catch up on.
        if (!await IsListedAsync(root, ct).ConfigureAwait(false))
        {
            return 0;
        }

        var exclusions = await IndexService.LoadExclusionsAsync(_store, ct).ConfigureAwait(false);
        return await CatchUpAsync(root, exclusions, ct).ConfigureAwait(false);
    }

    /// <summary>Walks the folder and reconciles it against the index: new or changed files are indexed, vanished ones removed.</summary>
    private async Task<int> CatchUpAsync(string root, GlobMatcher exclusions, CancellationToken ct)
    {
        if (!Directory.Exists(root))
        {
            return 0;  // Unmounted, or removed while the service was away. Nothing to check against it.
        }

        // What the index already has under this root, with the stamp each was read with.
        var known = await ReadIndexedAsync(root, ct).ConfigureAwait(false);
        // Taken before the walk starts removing entries from known, because ConfirmAsync measures
        // its share against the full count.
        var rootRows = known.Count;

        var changed = new List<string>();
        var counters = new WalkCounters();

        await foreach (var task in _walker
            .WalkAsync([root], exclusions, counters, ct).ConfigureAwait(false))
        {
            // Remove both tests and takes out the entry, so after the walk known holds exactly
            // what the walk did not meet. A missing entry is a new file; a stamp zeroed for an
            // older parser or chunker fails the comparison, so the file is read again.
            if (!known.Remove(task.FilePath, out var stamp)
                || stamp.Mtime != task.Mtime
                || stamp.SizeBytes != task.SizeBytes)
            {
                changed.Add(task.FilePath);
            }
        }

        // Record what the walk passed but couldn't index: unsupported files and cloud-only placeholders.
        _scanIssues.BeginScan([root]);
        // Set only after the walk has finished, since the counters are still being filled until
        // then.
        _scanIssues.SetUnsupported([root], counters.UnsupportedFiles);
        _scanIssues.SetCloudOnly([root], counters.CloudOnlyFiles);

        // What's left in the index wasn't in the walk.
        var gone = await VanishedFiles.ConfirmAsync(root, known.Keys.Where(VanishedFiles.IsGone).ToList(), rootRows, _logger, ct: ct)
            .ConfigureAwait(false);
        // Only paths that missed the walk, could not be found on disk, and passed ConfirmAsync are
        // removed. Files left out by exclusions are still on disk, so they fail IsGone and stay
        // indexed.
        await _index.RemoveFilesAsync(gone, ct).ConfigureAwait(false);

        // Once something was removed, rows stored with a modified time of zero are read again as well.
        if (gone.Count > 0)
        {
            // ReadStaleAsync skips everything already in changed, so no path is indexed twice.
            changed.AddRange(await ReadStaleAsync(root, changed, ct).ConfigureAwait(false));
        }

        // A lot to do is handed to the queue and indexed in the background, so it doesn't hold up the caller.
        if (changed.Count(p => !IsPicture(p)) > QuietLimit)
        {
            // Pictures are left out of the count. For example, 500 changed photos and 40 changed
            // documents give 40, which is not over 100, so all 540 are indexed inline.
            await _queue.EnqueueAsync(root, EnqueueMode.IndexNew, ct).ConfigureAwait(false);
        }
        else
        {
            foreach (var path in changed)
            {
                // One file at a time, in the order the walk yielded them.
                await _index.IndexSingleFileAsync(path, ct).ConfigureAwait(false);
            }
        }

        if (changed.Count + gone.Count > 0)
        {
            _logger.LogInformation(
                "Change check {Root}: {Changed} new or changed, {Gone} gone",
                root, changed.Count, gone.Count);
        }

        // Removals count toward the total as well, so zero means the folder already matched the
        // index.
        return changed.Count + gone.Count;
    }

    /// <summary>Enabled folders whose first scan has finished, oldest first, leaving out any the queue is busy with.</summary>
    private async Task<List<string>> ReadFinishedRootsAsync(CancellationToken ct)
    {
        var roots = new List<string>();
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Folders still waiting for their first scan are left out, because their first scan will
        // index everything anyway.
        cmd.CommandText =
            "SELECT path FROM indexed_folders WHERE enabled = 1 AND scan_status != 'pending' ORDER BY added_at";

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var root = reader.GetString(0);
            // One being indexed right now brings anything it missed with it; walking it here as well would run two passes
            // over the same folder at once.
            if (_queue.GetState(root).Status is not FolderQueueStatus.Scanning)
            {
                roots.Add(root);
            }
        }

        return roots;
    }

    private static bool IsPicture(string path)
    {
        var mime = Mime.ResolveFromPath(path);
        // A path whose type can't be resolved counts as not a picture, so it counts toward
        // QuietLimit.
        return mime is not null && ScannedPages.IsPicture(mime);
    }

    /// <summary>Whether a folder is still one the service indexes and is enabled.</summary>
    private async Task<bool> IsListedAsync(string root, CancellationToken ct)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM indexed_folders WHERE path = @p AND enabled = 1";
        cmd.Parameters.AddWithValue("@p", root);
        // ExecuteScalarAsync gives null when no row matched, which covers both a missing folder
        // and a disabled one.
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
    }

    /// <summary>Every indexed row under a folder, with its modified time and size. A row read with an older parser or chunker gets a modified time of zero, so it counts as changed.</summary>
    private async Task<Dictionary<string, (long Mtime, long SizeBytes)>> ReadIndexedAsync(
        string root, CancellationToken ct)
    {
        // Keys ignore case, so a path the walk spells differently from the stored one isn't seen
        // as new and also as vanished.
        var rows = new Dictionary<string, (long Mtime, long SizeBytes)>(StringComparer.OrdinalIgnoreCase);
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The prefix is compared with substr rather than LIKE, so % or _ in a folder name is not
        // taken as a wildcard. The root is trimmed and given one separator: D:\Docs and D:\Docs\
        // both become D:\Docs\, which matches D:\Docs\a.txt but not D:\Docs2\b.txt.
        cmd.CommandText = """
            SELECT path, mtime, size_bytes, parser_version = @parser AND chunker_version = @chunker
            FROM files WHERE substr(path, 1, length(@prefix)) = @prefix
            """;
        // The whole tree under the folder.
        cmd.Parameters.AddWithValue("@prefix", root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
        // The fourth column is true only when both stored versions equal these values; any other
        // row is treated as changed.
        cmd.Parameters.AddWithValue("@parser", IndexService.ParserVersion);
        cmd.Parameters.AddWithValue("@chunker", IndexService.ChunkerVersion);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var fresh = reader.GetBoolean(3);
            // A row read with other versions gets a modified time of zero here; its size is kept
            // as stored.
            rows[reader.GetString(0)] = (fresh ? reader.GetInt64(1) : 0L, reader.GetInt64(2));
        }

        return rows;
    }

    /// <summary>Indexed rows under a folder stored with a modified time of zero, leaving out those already in <paramref name="already"/>.</summary>
    private async Task<List<string>> ReadStaleAsync(string root, List<string> already, CancellationToken ct)
    {
        // Seeded with the already-changed paths. Add returns false for those and for any repeat,
        // so each stale path appears once.
        var skip = new HashSet<string>(already, StringComparer.OrdinalIgnoreCase);
        var stale = new List<string>();
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT path FROM files WHERE mtime = 0 AND substr(path, 1, length(@prefix)) = @prefix";
        // The whole subtree, like ReadIndexedAsync.
        cmd.Parameters.AddWithValue("@prefix", root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var path = reader.GetString(0);
            if (skip.Add(path))
            {
                stale.Add(path);
            }
        }

        return stale;
    }
}
