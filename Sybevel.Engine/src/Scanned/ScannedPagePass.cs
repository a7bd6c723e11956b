using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Scanned;

/// <summary>
/// Reads the text of scanned pages on a background queue of its own, and keeps
/// the saved pages in step with the index.
/// </summary>
public sealed partial class ScannedPagePass : IScannedPagePass, IDisposable
{
    /// <summary>
    /// How long the reader is kept after a pass that was stopped, before it is
    /// released.
    /// </summary>
    private static readonly TimeSpan DefaultIdleRelease = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How often saved pages of files gone from the index are pruned when a
    /// pass read no file.
    /// </summary>
    private static readonly TimeSpan DefaultPruneEvery = TimeSpan.FromHours(6);

    private readonly TimeSpan _pruneEvery;
    private readonly ISqliteStore _store;
    private readonly ParserDispatcher _parsers;
    private readonly IMimeTypeResolver _mime;
    private readonly IScannedTextStore _text;
    private readonly IReadOnlyList<IPageImageSource> _sources;
    private readonly ITextRecognizerFactory _recognizers;
    private readonly IIndexService _index;
    private readonly ILogger<ScannedPagePass> _logger;
    private readonly TimeSpan _idleRelease;
    private readonly Timer _releaseTimer;
    private readonly object _readerLock = new();
    private ITextRecognizer? _reader;
    private bool _running;
    private DateTime _lastPrune = DateTime.MinValue;

    public const int MinPictureLines = 3;

    /// <summary>
    /// Failures in a row on one file's pages before the pass gives the file
    /// up and moves past it.
    /// </summary>
    public const int MaxPageFailuresInARow = 3;

    public ScannedPagePass(
        ISqliteStore store,
        ParserDispatcher parsers,
        IMimeTypeResolver mime,
        IScannedTextStore text,
        IEnumerable<IPageImageSource> sources,
        ITextRecognizerFactory recognizers,
        IIndexService index,
        ILogger<ScannedPagePass> logger,
        TimeSpan? idleRelease = null,
        TimeSpan? pruneEvery = null)
    {
        _pruneEvery = pruneEvery ?? DefaultPruneEvery;
        _store = store;
        _parsers = parsers;
        _mime = mime;
        _text = text;
        // The sources are copied into a list once, so the sequence passed in is enumerated only
        // here.
        _sources = sources.ToList();
        _recognizers = recognizers;
        _index = index;
        _logger = logger;
        _idleRelease = idleRelease ?? DefaultIdleRelease;
        // No due time is given, so the timer stays unarmed until a stopped pass arms it.
        _releaseTimer = new Timer(_ => ReleaseIfIdle());
    }

    /// <summary>
    /// Reads every page of every file waiting for it, until the queue runs out
    /// or the pass is told to stop.
    /// </summary>
    public async Task<ScanPassOutcome> RunAsync(
        Func<bool> shouldStop, Action<int>? filesLeft = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(shouldStop);

        // Returns before _running is set, so this path neither arms nor runs a release and logs no
        // totals.
        if (!_recognizers.IsAvailable)
        {
            _logger.LogWarning("Scanned pages are not read: the reading models are missing from this install");
            return ScanPassOutcome.Unavailable;
        }

        var run = new RunState
        {
            Unreachable = await UnreachableRootsAsync(ct).ConfigureAwait(false),
        };
        // Set under the lock before any reading, and only once the finally below is sure to clear
        // it. Release and ReleaseIfIdle return early while this is true, so an idle release that
        // fires mid-pass leaves the reader in place.
        lock (_readerLock) _running = true;
        var stamp = DateTime.UtcNow;
        // Starts as Failed, so if ReadAllAsync throws, including on cancellation, the finally
        // releases the reader now rather than arming the idle timer.
        var outcome = ScanPassOutcome.Failed;
        try
        {
            outcome = await ReadAllAsync(run, shouldStop, filesLeft, ct).ConfigureAwait(false);
            // Saved pages of files gone from the index are pruned after a pass
            // that read files, and otherwise no more often than the interval.
            if (outcome != ScanPassOutcome.Stopped && (run.Files > 0
                || DateTime.UtcNow - _lastPrune >= _pruneEvery))
            {
                // The time is stamped before the prune runs, so a prune that throws still waits
                // the full interval before the next try.
                _lastPrune = DateTime.UtcNow;
                var orphans = await _text.PruneOrphansAsync(ct).ConfigureAwait(false);
                if (orphans > 0)
                    _logger.LogInformation(
                        "Dropped {Count} saved scanned page(s) of files gone from the index", orphans);
            }
            return outcome;
        }
        finally
        {
            // Cleared before Release below, which would otherwise return without doing anything.
            lock (_readerLock) _running = false;

            // A stopped pass keeps the reader a while for the next one; any
            // other end releases it now.
            if (outcome == ScanPassOutcome.Stopped)
                _releaseTimer.Change(_idleRelease, Timeout.InfiniteTimeSpan);
            else
                Release();

            // Nothing is logged for a pass that read no file.
            if (run.Files > 0)
                _logger.LogInformation(
                    "Read {Pages} scanned page(s) in {Files} file(s) in {Seconds:0} s ({Outcome})",
                    run.Pages, run.Files, (DateTime.UtcNow - stamp).TotalSeconds, outcome);
        }
    }

    /// <summary>
    /// LastId has three slots so that states 1 and 2 can index it directly. Slot 0 is not used. The
    /// cursors live only for one pass.
    /// </summary>
    private sealed class RunState
    {
        // Every state's own place in the queue.
        public long[] LastId { get; } = new long[3];

        public int Pages { get; set; }
        public int Files { get; set; }
        public List<string> Unreachable { get; init; } = [];

        public bool IsUnreachable(string path) =>
            Unreachable.Exists(r => path.StartsWith(r, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The whole queue, one state of it at a time.</summary>
    private async Task<ScanPassOutcome> ReadAllAsync(
        RunState run, Func<bool> shouldStop, Action<int>? filesLeft, CancellationToken ct)
    {
        while (true)
        {
            // Reported before every file, so the count falls as the queue is
            // worked off.
            if (filesLeft is not null)
                filesLeft(await CountWaitingAsync(run, ct).ConfigureAwait(false));

            // Checked between files as well as between pages: a pass told to
            // stop must not open the next file.
            if (shouldStop()) return ScanPassOutcome.Stopped;

            var file = await NextAsync(run, ct).ConfigureAwait(false);
            if (file is null) return ScanPassOutcome.Finished;
            // The cursor moves before the file is read. A Skipped file therefore keeps its pending
            // flag but is not offered again in this pass, because NextAsync only looks past this
            // id.
            run.LastId[file.Value.State] = file.Value.Id;

            FileVerdict verdict;
            try { verdict = await ReadFileAsync(file.Value, run, shouldStop, ct).ConfigureAwait(false); }
            // Cancellation is rethrown where the ordinary filter below would
            // log it as a failure.
            catch (OperationCanceledException) { throw; }
            // The reader itself refused to come up. Pending stays, and the pass
            // stops rather than walking the library failing file after file.
            catch (ReaderFailedException e)
            {
                _logger.LogError(e.InnerException, "Scanned pages: the reader failed; stopping without marking pages read");
                return ScanPassOutcome.Failed;
            }
            // A locked or access-denied file keeps its pending flag and is
            // tried again by a later pass.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _logger.LogInformation(e, "Scanned pages of {File} skipped for now: the file could not be opened", file.Value.Path);
                verdict = FileVerdict.Skipped;
            }
            // A file that fails is marked done rather than left pending, so the
            // pass does not find it again and again.
            catch (Exception e)
            {
                _logger.LogWarning(e, "Could not read the scanned pages of {File}", file.Value.Path);
                verdict = FileVerdict.Done;
            }

            switch (verdict)
            {
                case FileVerdict.Done: break;
                case FileVerdict.Skipped: continue; // keeps its pending flag, leaves the count alone
                case FileVerdict.Stopped: return ScanPassOutcome.Stopped;
                case FileVerdict.Failed: return ScanPassOutcome.Failed;
                default: continue;
            }

            // Only Done files are counted; Skipped files leave the count alone.
            run.Files++;
            // Done even when it produced nothing: a scan with no text is as much
            // read as one with some. Cleared only for the content it was read at.
            await ClearAsync(file.Value.Path, file.Value.Hash, ct).ConfigureAwait(false);
        }
    }

    /// <summary>What one file's run through <see cref="ReadFileAsync"/> came to.</summary>
    private enum FileVerdict
    {
        /// <summary>Read through. The queue counts it and clears its pending flag.</summary>
        Done,
        /// <summary>Out of this pass's reach for now; keeps its pending flag for a later pass.</summary>
        Skipped,
        /// <summary>The pass was told to stop.</summary>
        Stopped,
        /// <summary>The reader itself refused to come up; the pass ends as failed.</summary>
        Failed,
    }

    /// <summary>
    /// The reader, created on first use and kept until released. Taking it
    /// holds off the idle release.
    /// </summary>
    private ITextRecognizer GetReader()
    {
        lock (_readerLock)
        {
            // Disarms any idle release armed by a stopped pass, so the reader is not released
            // while a new pass is using it.
            _releaseTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            if (_reader is not null) return _reader;
            try
            {
                return _reader = _recognizers.Create();
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // Cancellation is not wrapped, so ReadAllAsync rethrows it as cancellation instead
                // of ending the pass as Failed.
                throw new ReaderFailedException(e);
            }
        }
    }

    /// <summary>
    /// The reader could not be created, wrapped so the pass can tell it apart
    /// from a failure of one file.
    /// </summary>
    private sealed class ReaderFailedException : Exception
    {
        public ReaderFailedException(Exception inner) : base("The scanned-page reader failed", inner) { }
    }

    private void ReleaseIfIdle()
    {
        // A quick check before Release; Release checks _running again under its own lock.
        lock (_readerLock) if (_running) return;
        Release();
    }

    private void Release()
    {
        ITextRecognizer? doomed;
        lock (_readerLock)
        {
            if (_running) return;
            // The reader is taken out under the lock but disposed outside it, so a GetReader call
            // waiting on the lock is not held up for the length of the dispose.
            doomed = _reader;
            _reader = null;
        }
        if (doomed is null) return;
        doomed.Dispose();
        // Asks for a full, non-blocking collection, so memory the disposed reader left behind can
        // be reclaimed without waiting for the next natural collection.
        GC.Collect(2, GCCollectionMode.Forced, blocking: false);
    }

    /// <summary>
    /// The pages of a picture source not saved yet; none when the file was
    /// saved as a whole.
    /// </summary>
    private static async Task<IReadOnlyList<int>> PicturePagesAsync(
        IPageImageSource source, string path, IReadOnlyDictionary<int, string> saved, CancellationToken ct)
    {
        // Key 0 marks a file saved as a whole. Picture pages are numbered from 1.
        if (saved.ContainsKey(ScannedPages.AllPagesRead)) return Array.Empty<int>();
        var count = await source.CountPagesAsync(path, ct).ConfigureAwait(false);
        // Pages not yet saved. For example, with count 4 and saved {1, 3}, the result is [2, 4]. A
        // count of 0 gives no pages.
        return Enumerable.Range(1, count).Where(p => !saved.ContainsKey(p)).ToList();
    }

    /// <summary>The pages of a parsed document that still miss their text.</summary>
    private async Task<IReadOnlyList<int>> PdfPagesAsync(
        string path, IReadOnlyDictionary<int, string> saved, CancellationToken ct)
    {
        var parser = _parsers.GetParserFor(path);
        if (parser is null) return Array.Empty<int>();
        return ScannedPages.Fill(await parser.ParseAsync(path, ct).ConfigureAwait(false), saved).MissingPages;
    }

    /// <summary>Marks the file changed and indexes it again.</summary>
    private async Task ReindexAsync(string path, CancellationToken ct)
    {
        int affected;
        await using (var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false))
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE files SET mtime = 0 WHERE path = @p";
            cmd.Parameters.AddWithValue("@p", path);
            affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // Reindexes only when exactly one row was marked. A path that is no longer in the table is
        // not indexed again.
        if (affected == 1)
            await _index.IndexSingleFileAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>Clears the file's pending flag, as long as its content is unchanged.</summary>
    private async Task ClearAsync(string path, string hash, CancellationToken ct)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The hash guard leaves the flag set if the content changed after the file was picked, so
        // the new content is read later. The scan_pending check skips rows that are already clear.
        // Matching no row is not an error.
        cmd.CommandText = "UPDATE files SET scan_pending = 0 WHERE path = @p AND content_hash = @h AND scan_pending != 0";
        cmd.Parameters.AddWithValue("@p", path);
        cmd.Parameters.AddWithValue("@h", hash);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// How many files still wait for their scanned pages, leaving out those
    /// under unreachable roots.
    /// </summary>
    private async Task<int> CountWaitingAsync(RunState run, CancellationToken ct)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Only the state 1 cursor is used, and the SQL matches scan_pending = 1 only, so files
        // waiting in state 2 are not part of the reported count.
        cmd.Parameters.AddWithValue("@after", run.LastId[1]);
        // With no exclusions that is the whole backlog, one scalar; with
        // exclusions it is filtered to files the pass can actually reach.
        if (run.Unreachable.Count == 0)
        {
            cmd.CommandText = CountWaitingSql;
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        }

        cmd.CommandText = WaitingPathsSql;
        int count = 0;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            if (!run.IsUnreachable(reader.GetString(0))) count++;
        }
        return count;
    }

    internal const string CountWaitingSql =
        "SELECT COUNT(*) FROM files WHERE scan_pending != 0 AND scan_pending = 1 AND id > @after";

    /// <summary>
    /// Same rows as <see cref="CountWaitingSql"/>, by path, for the
    /// unreachability filter.
    /// </summary>
    internal const string WaitingPathsSql =
        "SELECT path FROM files WHERE scan_pending != 0 AND scan_pending = 1 AND id > @after";

    /// <summary>One state's next waiting file after the given id.</summary>
    internal const string NextWaitingSql =
        "SELECT id, path, content_hash FROM files WHERE scan_pending != 0 AND scan_pending = @s AND id > @after ORDER BY id LIMIT 1";

    /// <summary>
    /// The next waiting file, state 1 before state 2, passing over files
    /// under unreachable roots.
    /// </summary>
    private async Task<WaitingFile?> NextAsync(RunState run, CancellationToken ct)
    {
        // Each state keeps its own cursor. When state 1 runs out, the loop falls through to state
        // 2, and null means both are exhausted.
        foreach (var state in new[] { 1, 2 })
        {
            while (true)
            {
                await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = NextWaitingSql;
                cmd.Parameters.AddWithValue("@s", state);
                cmd.Parameters.AddWithValue("@after", run.LastId[state]);
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (!await reader.ReadAsync(ct).ConfigureAwait(false)) break;

                var file = new WaitingFile(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), state);
                if (!run.IsUnreachable(file.Path)) return file;
                // The cursor steps past an unreachable file, so the loop moves on. The file keeps
                // its pending flag and is looked at again by a later pass.
                run.LastId[state] = file.Id;
            }
        }
        return null;
    }

    /// <summary>
    /// Enabled indexed folders that do not exist right now, each with the
    /// trailing separator the match needs against a path prefix.
    /// </summary>
    private async Task<List<string>> UnreachableRootsAsync(CancellationToken ct)
    {
        var roots = new List<string>();
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT path FROM indexed_folders WHERE enabled = 1";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            roots.Add(reader.GetString(0));

        return roots
            .Where(r => !Directory.Exists(r))
            .Select(r => r.TrimEnd('\\', '/') + Path.DirectorySeparatorChar)
            .ToList();
    }

    public void Dispose()
    {
        // The timer is disposed first, so no further idle release is scheduled once the reader is
        // taken below.
        _releaseTimer.Dispose();
        ITextRecognizer? doomed;
        lock (_readerLock)
        {
            doomed = _reader;
            _reader = null;
        }
        if (doomed is not null)
            doomed.Dispose();
    }

    private readonly record struct WaitingFile(long Id, string Path, string Hash, int State);
}
