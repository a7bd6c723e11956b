using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// The process-wide indexing queue. Single worker consuming a FIFO of folder paths,
/// persisting <c>indexed_folders.scan_status</c> transitions, and broadcasting per-folder
/// live progress for the UI. Re-queuing a path that is already queued (or currently
/// scanning) for an incremental index is a silent no-op — there is no duplicate handling
/// at the call site.
/// </summary>
/// <remarks>
/// Cancellation model: a single <see cref="_currentCts"/> covers the in-flight scan. Cancel
/// All and <see cref="PauseIndexing"/> cancel this token; the queued backlog is cleared (Cancel
/// All) or left intact (Pause) on top of that. A scan interrupted by either operation is reset
/// back to <c>pending</c> on the DB, so the next <see cref="ResumePendingAsync"/> re-queues it
/// cleanly. A process kill mid-scan is recovered the same way on launch.
/// </remarks>
public sealed class IndexQueueService : IIndexQueueService, IIndexQueueSuppression, IAsyncDisposable
{
    /// <summary>A queued folder plus how it should be scanned. An in-flight scan keeps its mode.</summary>
    private sealed record QueueEntry(string Path, EnqueueMode Mode);

    private readonly IIndexService _indexService;
    private readonly ISqliteStore _store;
    private readonly ILogger<IndexQueueService> _logger;
    private readonly Action<Action> _uiPost;
    private readonly Task _workerTask;

    private readonly object _lock = new();
    private readonly LinkedList<QueueEntry> _queue = new();
    private readonly Dictionary<string, FolderQueueState> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _suppressedRoots = new(StringComparer.OrdinalIgnoreCase);

    private readonly SemaphoreSlim _hasWork = new(0);
    private readonly CancellationTokenSource _outerCts = new();

    private string? _currentPath;
    private CancellationTokenSource? _currentCts;
    private bool _paused;

    // Batch-scoped counters — reset when a new batch starts (and when a cancel leaves the
    // worker idle), emitted on QueueEmptied when a batch's queue drains.
    private bool _batchActive;
    private bool _cancelled;
    private int _batchFilesIndexed;
    private int _batchFoldersScanned;
    private int _batchFoldersFailed;
    // Files the batch dropped because the index does not read their type (distinct
    // from a failed read). Mirrors _batchFilesIndexed/_batchFoldersFailed for QueueEmptied.
    private int _batchFilesUnsupported;

    public IndexQueueService(
        IIndexService indexService,
        ISqliteStore store,
        ILogger<IndexQueueService> logger,
        Action<Action> uiPost)
    {
        _indexService = indexService;
        _store = store;
        _logger = logger;
        _uiPost = uiPost;

        // The worker starts on the thread pool as soon as the service is built.
        _workerTask = Task.Run(() => WorkerLoopAsync(_outerCts.Token));
    }

    public event EventHandler<FolderQueueState>? FolderStateChanged;

    /// <summary>
    /// Raised once when the queue drains to empty. The counters are batch-scoped — the files,
    /// folders, failures, and unsupported types indexed since the previous batch began. Not
    /// deferred while the folders view has focus.
    /// </summary>
    public event EventHandler<QueueCompletion>? QueueEmptied;

    // ── IIndexQueueService ────────────────────────────────────────────────

    /// <inheritdoc cref="IIndexQueueService.IsActive"/>
    public bool IsActive
    {
        // With a paused backlog, this still reports active even though nothing is scanning.
        get { lock (_lock) return _currentPath is not null || _queue.Count > 0; }
    }

    /// <inheritdoc cref="IIndexQueueService.GetState"/>
    public FolderQueueState GetState(string path)
    {
        // An unknown path reports Pending without being stored.
        lock (_lock)
            return _states.TryGetValue(path, out var s)
                ? s
                : new FolderQueueState { Path = path, Status = FolderQueueStatus.Pending };
    }

    /// <inheritdoc cref="IIndexQueueService.GetAllStates"/>
    public IReadOnlyList<FolderQueueState> GetAllStates()
    {
        lock (_lock)
            return _states.Values.ToList();
    }

    /// <inheritdoc cref="IIndexQueueService.GetPendingQueue"/>
    public IReadOnlyList<string> GetPendingQueue()
    {
        lock (_lock)
            return _queue.Select(e => e.Path).ToList();
    }

    /// <summary>
    /// Paths under these roots must not be watched — their files are owned by the index queue.
    /// Called by <see cref="FolderWatcherService"/> through <see cref="IIndexQueueSuppression"/> to break the
    /// queue↔watcher circularity (IndexQueueService depends on nothing in the watcher).
    /// </summary>
    public bool IsSuppressed(string path)
    {
        lock (_lock)
        {
            foreach (string root in _suppressedRoots)
                if (PathUnderRoot(path, root))
                    return true;
            return false;
        }
    }

    /// <inheritdoc cref="IIndexQueueService.RecoverOnStartupAsync"/>
    public async Task RecoverOnStartupAsync(CancellationToken ct = default)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);

        // Anything left at "scanning" was killed mid-flight. Reset to "pending"
        // so the next ResumePendingAsync re-queues it. Don't double-count files in batch metrics —
        // recovery is silent and the next real scan rebuilds whatever it needs.
        await using (var reset = conn.CreateCommand())
        {
            reset.CommandText = """
                UPDATE indexed_folders SET scan_status='pending', last_scanned_at=NULL
                WHERE scan_status='scanning'
                """;
            int affected = await reset.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            if (affected > 0)
                _logger.LogWarning(
                    "Reset {Count} folder(s) from 'scanning' to 'pending' after crash recovery",
                    affected);
        }

        await using (var sel = conn.CreateCommand())
        {
            sel.CommandText = "SELECT path, scan_status, last_scanned_at, last_error_msg FROM indexed_folders WHERE enabled = 1";
            await using var reader = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var path = reader.GetString(0);
                var status = MapStatus(reader.GetString(1));
                long? lastScanned = reader.IsDBNull(2) ? null : reader.GetInt64(2);
                string? err = reader.IsDBNull(3) ? null : reader.GetString(3);

                // The row's state replaces whatever is held for the path. Disabled folders are not
                // loaded.
                lock (_lock)
                    _states[path] = new FolderQueueState
                    {
                        Path = path,
                        Status = status,
                        LastScannedAt = lastScanned,
                        LastErrorMsg = err,
                    };
            }
        }
    }

    /// <inheritdoc cref="IIndexQueueService.ResumePendingAsync"/>
    public async Task ResumePendingAsync(CancellationToken ct = default)
    {
        var pending = new List<string>();

        await using (var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false))
        await using (var sel = conn.CreateCommand())
        {
            sel.CommandText = """
                SELECT path FROM indexed_folders
                WHERE enabled = 1 AND scan_status = 'pending'
                ORDER BY added_at
                """;
            await using var reader = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                pending.Add(reader.GetString(0));
        }

        foreach (var p in pending)
            await EnqueueAsync(p, EnqueueMode.IndexNew, ct).ConfigureAwait(false);

        if (pending.Count > 0)
            _logger.LogInformation(
                "Re-queued {Count} folder(s) left pending by the last session", pending.Count);
    }

    /// <inheritdoc cref="IIndexQueueService.EnqueueAsync"/>
    public async Task EnqueueAsync(string path, EnqueueMode mode, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        if (mode == EnqueueMode.Rebuild)
        {
            // Wipe BEFORE queuing: if we queued first, the worker could grab the entry and
            // start (incremental-)indexing while the wipe raced it — the scan's hash-skip
            // guard would keep the very chunks a Rebuild exists to discard.
            await _indexService.WipeFolderDataAsync(path, ct).ConfigureAwait(false);
        }

        FolderQueueState? addedState = null;
        CancellationTokenSource? scanCts = null;

        lock (_lock)
        {
            // This runs even for a re-request that returns below as a no-op.
            EnsureBatchStarted();

            // Already queued — a re-request is a no-op, EXCEPT a Rebuild request upgrades the
            // waiting entry so a second Rebuild click honours its mode.
            var queued = FindInQueue(path);
            if (queued is not null)
            {
                if (mode == EnqueueMode.Rebuild && queued.Mode != EnqueueMode.Rebuild)
                    FindNode(path)!.Value = queued with { Mode = EnqueueMode.Rebuild };
                return;
            }

            // Already scanning. IndexNew is a no-op — re-scanning the in-flight folder would
            // just discard the discovery already done, and a fresh start would again briefly
            // show "not indexed". Rebuild must re-wipe and rescan, so it's accepted:
            // queued at the head with that mode, the in-flight scan cancelled.
            if (_currentPath is not null && PathEquals(_currentPath, path))
            {
                if (mode == EnqueueMode.IndexNew) return;
                // Putting the entry at the head makes the Rebuild the next entry the worker takes
                // once the cancelled scan unwinds.
                _queue.AddFirst(new QueueEntry(path, mode));
                scanCts = _currentCts;
            }
            else
            {
                _queue.AddLast(new QueueEntry(path, mode));
                // An event is raised only on a real change to Pending, and the previous
                // LastScannedAt is carried over.
                if (!_states.TryGetValue(path, out var prev) || prev.Status != FolderQueueStatus.Pending)
                {
                    var pending = new FolderQueueState { Path = path, Status = FolderQueueStatus.Pending, LastScannedAt = prev?.LastScannedAt };
                    _states[path] = pending;
                    addedState = pending;
                }
            }

            // One signal per enqueue.
            _hasWork.Release();
        }

        if (addedState is not null) RaiseStateChanged(addedState);
        // Cancel runs registered callbacks synchronously, so it is called only after the lock is
        // released.
        CancelScan(scanCts); // cancel the in-flight scan only after queuing the Rebuild entry
    }

    /// <inheritdoc cref="IIndexQueueSuppression.IsPaused"/>
    public bool IsPaused
    {
        get { lock (_lock) return _paused; }
    }

    /// <inheritdoc cref="IIndexQueueService.PauseIndexing"/>
    public void PauseIndexing()
    {
        CancellationTokenSource? scanCts = null;
        List<FolderQueueState> changed;
        lock (_lock)
        {
            if (_paused) return;
            _paused = true;

            // Cancel the in-flight scan — like Cancel All, a scan cannot be held still. It
            // stays in the queue (re-queued at the head unless it is already queued), so
            // Resume picks it up: the IndexService file-skip guard means chunks already
            // written are not redone. The scan is still in flight — do NOT batch-complete;
            // the batch finishes when the queue drains.
            if (_currentPath is not null)
            {
                // If the in-flight path is already queued, for example by a Rebuild at the head,
                // no second entry is added.
                if (FindNode(_currentPath) is null)
                    _queue.AddFirst(new QueueEntry(_currentPath, EnqueueMode.IndexNew));
                scanCts = _currentCts;
            }

            string? inFlight = _currentPath;
            // The in-flight folder is left out because RunScanAsync's cancellation path moves it
            // back to Pending and raises its own event.
            changed = QueuedStates().Where(s => inFlight is null || !PathEquals(s.Path, inFlight)).ToList();
        }

        CancelScan(scanCts);
        _logger.LogInformation("Indexing paused");
        foreach (var state in changed) RaiseStateChanged(state);
    }

    public void ResumeIndexing()
    {
        List<FolderQueueState> changed;
        lock (_lock)
        {
            if (!_paused) return;
            _paused = false;

            // Wake the worker once per queued entry so it drains the backlog.
            if (_queue.Count > 0) _hasWork.Release(_queue.Count);

            changed = QueuedStates();
        }
        _logger.LogInformation("Indexing resumed");
        foreach (var state in changed) RaiseStateChanged(state);
    }

    /// <summary>Snapshot of the queued (not in-flight) folders' states. Caller holds _lock.</summary>
    private List<FolderQueueState> QueuedStates()
        => _queue.Select(e => _states.TryGetValue(e.Path, out var s)
                   ? s
                   : new FolderQueueState { Path = e.Path, Status = FolderQueueStatus.Pending }).ToList();

    public Task CancelAllAsync()
    {
        // Snapshot & clear queue; cancel in-flight scan. Crawlers will observe cancellation
        // via the linked token we pass them.
        CancellationTokenSource? scanCts;
        lock (_lock)
        {
            // This stops QueueEmptied for the current batch. The flag is cleared either when the
            // worker drains the queue or by the next EnsureBatchStarted.
            _cancelled = true;
            _queue.Clear();
            scanCts = _currentCts;
        }

        CancelScan(scanCts);
        return Task.CompletedTask;
    }

    public void MarkAllUnread()
    {
        List<FolderQueueState> all;
        lock (_lock)
        {
            all = _states.Keys
                .Select(path => new FolderQueueState { Path = path, Status = FolderQueueStatus.Pending })
                .ToList();
            // Only in-memory states change here; indexed_folders is not written.
            foreach (var s in all) _states[s.Path] = s;
        }
        foreach (var s in all) RaiseStateChanged(s);
    }

    public async Task RemoveFolderAsync(string path, CancellationToken ct = default)
    {
        // Drop any pending queue entries + transient state for the path. If the path is the
        // currently-scanning folder, cancel that scan BEFORE returning, so caller's subsequent
        // DB delete doesn't race the scan's writes.
        bool wasInflight = false;
        CancellationTokenSource? scanCts = null;
        lock (_lock)
        {
            // Remove every queued entry for the path (a re-queue can leave a stale duplicate).
            var node = FindNode(path);
            // Each removal searches again from the head until no entry for the path remains.
            while (node is not null) { _queue.Remove(node); node = FindNode(path); }
            _states.Remove(path);
            _suppressedRoots.Remove(path);

            if (_currentPath is not null && PathEquals(_currentPath, path))
            {
                scanCts = _currentCts;
                wasInflight = true;
            }
        }

        if (wasInflight)
        {
            CancelScan(scanCts);
            // Wait for the worker to wind down on this path (at most a few seconds — crawlers
            // poll the cancellation token at filesystem-walk granularity, and embed attempts
            // either finish their current batch or cancel via their linked token).
            while (true)
            {
                lock (_lock)
                {
                    // The wait ends once the worker clears _currentPath or has moved on to another
                    // path. Cancelling ct ends the wait by throwing from Task.Delay.
                    if (_currentPath is null || !PathEquals(_currentPath, path)) break;
                }
                await Task.Delay(20, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Cancels a scan token taken under the lock. The worker may have finished that scan
    /// and disposed the token since; there is then nothing left to cancel.</summary>
    private static void CancelScan(CancellationTokenSource? scanCts)
    {
        try { scanCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    // ── Disposal ──────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Cancelling the outer token first wakes WaitAsync and cancels the linked scan token, so
        // the worker task can finish.
        _outerCts.Cancel();
        try { await _workerTask.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogWarning(ex, "Index queue worker faulted during shutdown"); }

        _outerCts.Dispose();
        _hasWork.Dispose();
        _currentCts?.Dispose();
    }

    // ── Worker loop ───────────────────────────────────────────────────────

    private async Task WorkerLoopAsync(CancellationToken outerCt)
    {
        while (!outerCt.IsCancellationRequested)
        {
            try { await _hasWork.WaitAsync(outerCt).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // Pull one entry off under lock; if paused or empty, loop back.
            QueueEntry entry;
            CancellationTokenSource scanCts; // local handle for scan token
            lock (_lock)
            {
                // A signal taken while paused or with an empty queue is used up here and not given
                // back. ResumeIndexing makes up for that by releasing once per queued entry, and a
                // surplus signal only costs one empty pass.
                if (_paused || _queue.Count == 0)
                    continue;

                entry = _queue.First!.Value;
                _queue.RemoveFirst();
                _currentPath = entry.Path;
                // The scan token is linked to the outer token, so DisposeAsync also cancels a scan
                // in flight.
                _currentCts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
                scanCts = _currentCts;
                // Stay OFF the watcher until the scan is done: the scan's own
                // DB writes would otherwise be watched, and every re-queue bounces it.
                _suppressedRoots.Add(entry.Path);
            }

            try { await RunScanAsync(entry, scanCts.Token).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // Defensive: RunScanAsync swallows known exceptions. Anything escaping here is a bug.
                _logger.LogError(ex, "Unhandled exception in queue worker for {Path}", entry.Path);
            }

            // Clean up in-flight fields, check empty, and batch-complete atomically.
            QueueCompletion? completion = null;
            lock (_lock)
            {
                _suppressedRoots.Remove(entry.Path);
                _currentPath = null;
                _currentCts?.Dispose();
                _currentCts = null;

                // Counters are read here under the lock while RunScanAsync added to them with
                // Interlocked and no lock. By this point the scan has returned, so the totals are
                // final.
                bool queueEmpty = _queue.Count == 0;

                // Batch completes only when queue has drained AND Cancel All wasn't pressed.
                // The counters are batch-scoped: the Indexed modal reports this batch's files,
                // folders, failures, and unsupported types — not the previous batch's.
                if (queueEmpty && _batchActive && !_cancelled)
                {
                    completion = new QueueCompletion(_batchFilesIndexed, _batchFoldersScanned, _batchFoldersFailed, _batchFilesUnsupported);
                    _batchActive = false;
                    ResetBatchCounters();
                }

                // After Cancel All the batch ends without QueueEmptied, and its counters are
                // dropped once the worker finds the queue empty.
                if (queueEmpty && _cancelled)
                {
                    _cancelled = false;
                    _batchActive = false;
                    ResetBatchCounters();
                }
            }

            if (completion is not null)
            {
                // Not deferred on folders-view focus — see the note on QueueEmptied above.
                _uiPost(() => QueueEmptied?.Invoke(this, completion));
            }
        }
    }

    /// <summary>Execute a single scan — runs <em>without</em> holding _lock.</summary>
    private async Task RunScanAsync(QueueEntry entry, CancellationToken ct)
    {
        // The DB row goes to "scanning" before the in-memory state does. A kill from here on is
        // reset to "pending" by RecoverOnStartupAsync.
        await WriteStatusAsync(entry.Path, "scanning", lastScannedAt: null, errorMsg: null).ConfigureAwait(false);

        UpdateState(entry.Path, s => s with
        {
            Status = FolderQueueStatus.Scanning,
            ProgressPct = 0,
            LastErrorMsg = null,
            // Fresh scan — reset the per-file counters so the modal shows the new run only.
            CurrentFile = null,
            FilesDiscovered = 0, FilesIndexed = 0, FilesSkipped = 0,
            FilesFailed = 0, ChunksIndexed = 0, FilesUnsupported = 0,
        });

        IndexResult? result = null;
        Exception? failure = null;
        try
        {
            // A Rebuild wipes again once the scan it cancelled has unwound: that scan may have
            // written after the wipe made at enqueue.
            if (entry.Mode == EnqueueMode.Rebuild)
                await _indexService.WipeFolderDataAsync(entry.Path, ct).ConfigureAwait(false);
            var progress = new Progress<IndexingProgress>(p => OnProgress(entry.Path, p));
            result = await _indexService.IndexFoldersAsync(
                [entry.Path], progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Paused / Cancel All: give the folder back to "pending" so a later ResumePendingAsync
            // re-queues it rather than stranding it at "scanning" (only launch-time crash recovery
            // would otherwise clean that up).
            await WriteStatusAsync(entry.Path, "pending", lastScannedAt: null, errorMsg: null).ConfigureAwait(false);
            UpdateState(entry.Path, s => s with { Status = FolderQueueStatus.Pending, ProgressPct = 0, CurrentFile = null });
            return;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        if (failure is not null)
        {
            _logger.LogError(failure, "Indexing failed for folder {Path}", entry.Path);
            // Timestamps are stored as Unix seconds.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await WriteStatusAsync(entry.Path, "failed", lastScannedAt: now, errorMsg: failure.Message).ConfigureAwait(false);
            UpdateState(entry.Path, s => s with
            {
                Status = FolderQueueStatus.Error,
                LastScannedAt = now,
                LastErrorMsg = failure.Message,
                CurrentFile = null,
            });
            // Interlocked is used because RunScanAsync runs without _lock, while resets happen
            // under it.
            Interlocked.Increment(ref _batchFoldersFailed);
            return;
        }

        long done = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await WriteStatusAsync(entry.Path, "completed", lastScannedAt: done, errorMsg: null).ConfigureAwait(false);
        UpdateState(entry.Path, s => s with
        {
            Status = FolderQueueStatus.UpToDate,
            ProgressPct = 100,
            LastScannedAt = done,
            LastErrorMsg = null,
            CurrentFile = null,
            FilesIndexed = result!.FilesIndexed,
            FilesSkipped = result.FilesSkipped,
            FilesFailed = result.FilesFailed,
            ChunksIndexed = result.ChunksIndexed,
            FilesUnsupported = result.FilesUnsupported,
        });

        // Batch accumulators
        Interlocked.Add(ref _batchFilesIndexed, result!.FilesIndexed);
        Interlocked.Add(ref _batchFilesUnsupported, result.FilesUnsupported);
        Interlocked.Increment(ref _batchFoldersScanned);
    }

    private void OnProgress(string path, IndexingProgress p)
    {
        // DiscoveryProgress or times when FilesDiscovered is unknown — keep at 0 (indeterminate).
        int pct = p.FilesDiscovered > 0
            ? Math.Clamp((int)(100.0 * p.FilesIndexed / p.FilesDiscovered), 0, 100)
            : 0;

        // Progress<T> made on this thread-pool worker posts each report to the thread pool, so
        // reports can arrive out of order or after the scan has ended. Only a folder still at
        // Scanning takes them, so a late report cannot overwrite UpToDate, Error or Pending.
        UpdateState(path, s => s.Status != FolderQueueStatus.Scanning
            ? s
            : s with
            {
                ProgressPct = pct,
                CurrentFile = p.CurrentFile,
                FilesDiscovered = p.FilesDiscovered,
                FilesIndexed = p.FilesIndexed,
                FilesSkipped = p.FilesSkipped,
                FilesFailed = p.FilesFailed,
                ChunksIndexed = p.ChunksIndexed,
                FilesUnsupported = p.FilesUnsupported,
            });
    }

    private void UpdateState(string path, Func<FolderQueueState, FolderQueueState> mutate)
    {
        FolderQueueState updated;
        lock (_lock)
        {
            // Paths with no state are skipped, so a folder removed by RemoveFolderAsync in the
            // middle of a scan is not brought back by late updates.
            if (!_states.TryGetValue(path, out var existing))
                return;
            updated = mutate(existing);
            _states[path] = updated;
        }
        RaiseStateChanged(updated);
    }

    private async Task WriteStatusAsync(string path, string status, long? lastScannedAt, string? errorMsg)
    {
        try
        {
            // No token is passed, so the "pending" write after a cancel still runs even though the
            // scan's token is cancelled. A failed write is only logged, and the in-memory state
            // still moves on.
            await using var conn = await _store.OpenConnectionAsync().ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE indexed_folders
                SET scan_status = @status,
                    last_scanned_at = @lastScanned,
                    last_error_msg = @err
                WHERE path = @path
                """;
            cmd.Parameters.AddWithValue("@status", status);
            // Nulls are bound as DBNull.Value so that they reach SQLite as NULL.
            cmd.Parameters.AddWithValue("@lastScanned", (object?)lastScannedAt ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@err", (object?)errorMsg ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@path", path);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update scan_status='{Status}' for {Path}", status, path);
        }
    }

    private void RaiseStateChanged(FolderQueueState state) => _uiPost(() => FolderStateChanged?.Invoke(this, state));

    private void EnsureBatchStarted()
    {
        // Caller already holds _lock.
        if (_cancelled)
        {
            _cancelled = false;
            ResetBatchCounters();
        }
        if (_batchActive) return;
        _batchActive = true;
        ResetBatchCounters();
    }

    private void ResetBatchCounters()
    {
        _batchFilesIndexed = 0;
        _batchFoldersScanned = 0;
        _batchFoldersFailed = 0;
        _batchFilesUnsupported = 0;
    }

    /// <summary>Search queued entries by path equality. Caller holds _lock.</summary>
    private QueueEntry? FindInQueue(string path) => FindNode(path)?.Value;

    /// <summary>The queue node for a path, if queued. Caller holds _lock.</summary>
    private LinkedListNode<QueueEntry>? FindNode(string path)
    {
        for (var node = _queue.First; node is not null; node = node.Next)
            if (PathEquals(node.Value.Path, path)) return node;
        return null;
    }

    /// <summary>
    /// Any unrecognised scan_status is shown as Pending.
    /// </summary>
    private static FolderQueueStatus MapStatus(string scanStatus) => scanStatus switch
    {
        "pending" => FolderQueueStatus.Pending,
        "scanning" => FolderQueueStatus.Scanning,
        "completed" => FolderQueueStatus.UpToDate,
        "failed" => FolderQueueStatus.Error,
        _ => FolderQueueStatus.Pending,
    };

    /// <summary>
    /// Trailing separators are ignored and case is not compared, so "C:\Docs\" equals "c:\docs".
    /// </summary>
    private static bool PathEquals(string a, string b)
        => string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The separator is appended so that a sibling sharing a prefix is not matched.
    /// "C:\Docs2\a.txt" is not under "C:\Docs", but "C:\Docs\a.txt" is.
    /// </summary>
    private static bool PathUnderRoot(string path, string root)
    {
        var r = root.TrimEnd('\\', '/');
        if (PathEquals(path, r)) return true;
        var withSep = r + Path.DirectorySeparatorChar;
        return path.Length >= withSep.Length
            && path.AsSpan(0, withSep.Length).Equals(withSep.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }
}
