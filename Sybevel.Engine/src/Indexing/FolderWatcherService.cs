using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Keeps the index synced with the watched folders. A single
/// <see cref="FileSystemWatcher"/> per folder feeds an unbounded channel; one
/// consumer drains it, debounces each path, and reindexes individual files
/// rather than re-scanning the whole tree on every change.
/// <br/><br/>
/// Two periodic checks run alongside the event stream: a frequent health check
/// starts a watcher for any folder that has none (not reachable before, or its
/// start failed), and a periodic full restart puts every watcher back as a second
/// net. A folder whose watcher comes back after being down is caught up, because
/// events delivered while it was down are not replayed by a new watcher.
/// </summary>
public sealed class FolderWatcherService : IAsyncDisposable {
    /// <summary>What happened to a path, as the consumer sees it.</summary>
    private enum ChangeKind {
        Created, Changed, Deleted, Renamed, DirectoryMoved,
        /// <summary>The OS reported an error for the watcher itself, not for a path — the folder needs another look.</summary>
        WatcherFailed
    }

    private sealed record FileChangeEvent(string Path, ChangeKind Kind, string? OldPath = null);
    private sealed record PendingChange(ChangeKind Kind, DateTime DueAt, string? OldPath);

    private readonly IIndexService _index;
    private readonly IMimeTypeResolver _mime;
    private readonly IIndexQueueSuppression _suppression;
    private readonly IStartupCatchUp _catchUp;
    private readonly ILogger<FolderWatcherService> _logger;

    /// <summary>Raised whenever the number of queued changes changes, including when it
    /// drops to 0, so a subscriber can see the queue empty without polling. Invoked on the
    /// consumer thread; subscribers must return promptly.</summary>
    public event EventHandler<WatcherActivity>? ActivityChanged;

    private readonly object _watchersLock = new();
    /// <summary>
    /// _watchers, _unwatchable and _releasedRoots change only under _watchersLock. Folder paths
    /// compare case-insensitively throughout.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folders whose failure has already been logged; one that starts afterwards is announced
    /// again.
    /// </summary>
    private readonly HashSet<string> _unwatchable = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<string> _folders = Array.Empty<string>();
    private readonly HashSet<string> _releasedRoots = new(StringComparer.OrdinalIgnoreCase);
    private VolumeEjectWatch? _eject;
    private bool _disposed;
    private CancellationTokenSource? _cts;
    private Task? _consumerTask;
    /// <summary>
    /// One reader, the consumer loop; many writers, since every watcher's callbacks write from
    /// their own threads.
    /// </summary>
    private readonly Channel<FileChangeEvent> _channel = Channel.CreateUnbounded<FileChangeEvent>(new UnboundedChannelOptions {
        SingleReader = true,
        SingleWriter = false
    });
    /// <summary>
    /// _pending and _needCatchUp are touched only on the consumer thread, which is why neither is
    /// locked.
    /// </summary>
    private readonly Dictionary<string, PendingChange> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _needCatchUp = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(600);
    private static readonly TimeSpan FlushPollInterval = TimeSpan.FromMilliseconds(200);

    /// <summary>How often folders without a watcher are tried again.</summary>
    internal TimeSpan HealthInterval { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>How often every watcher is restarted — the second net.</summary>
    internal TimeSpan RefreshInterval { get; init; } = TimeSpan.FromHours(1);

    /// <summary>How often a held change reports what it is waiting for.</summary>
    internal TimeSpan HeldLogInterval { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>How long one change may take. Past this the wait gives up rather than
    /// holding up every change behind it.</summary>
    internal TimeSpan DispatchTimeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Builds the service. The two timer intervals default to production values; the
    /// `internal` init-only properties let an integration test shrink the tick window
    /// without waiting an hour for a default cadence to fire.
    /// </summary>
    public FolderWatcherService(
        IIndexService index,
        IMimeTypeResolver mime,
        IIndexQueueSuppression suppression,
        IStartupCatchUp catchUp,
        ILogger<FolderWatcherService> logger) {
        _index = index;
        _mime = mime;
        _suppression = suppression;
        _catchUp = catchUp;
        _logger = logger;
    }

    /// <summary>
    /// Creates the watchers and starts the consumer. Folders that don't exist yet
    /// stay unwatched; the health check adopts them once they appear, so no app
    /// restart is needed for a newly configured folder.
    /// </summary>
    public Task StartAsync(IReadOnlyList<string> folders, CancellationToken ct = default) {
        // A second call does nothing; a non-null _cts marks the service as started.
        if (_cts != null) return Task.CompletedTask;

        // Linked, so both the caller's token and DisposeAsync stop the consumer.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (OperatingSystem.IsWindows()) {
            try {
                _eject = new VolumeEjectWatch(ReleaseRoot, ResumeRoot, OnDriveArrived, _logger);
            } catch (Exception ex) {
                // An application that cannot let go of its drives leaves Windows
                // saying a watched drive "may be in use". Worth an error rather
                // than silence.
                _logger.LogError(ex, "Eject notifications unavailable; watched drives cannot be ejected while Sybevel runs");
            }
        }
        ApplyWatchers(folders);

        _consumerTask = Task.Run(() => RunConsumerAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    /// <summary>Points the watchers at a new set of folders without bouncing the index:
    /// folders that are gone are released, folders that are new start being watched, and the
    /// ones kept are untouched. Before <see cref="StartAsync"/> this starts the service.</summary>
    public Task RefreshAsync(IReadOnlyList<string> folders, CancellationToken ct = default) {
        if (_cts == null) return StartAsync(folders, ct);
        ApplyWatchers(folders);
        return Task.CompletedTask;
    }

    /// <summary>Sets the watchers to exactly <paramref name="folders"/>, or to the current
    /// set when it is null — the lock keeps a caller's list and the health check from
    /// stomping each other.</summary>
    private void ApplyWatchers(IReadOnlyList<string>? folders) {
        lock (_watchersLock) {
            if (_disposed) return;
            // Null reapplies the current set; ResumeRoot uses this.
            folders ??= _folders;
            _folders = folders;

            HashSet<string> desired = new(folders, StringComparer.OrdinalIgnoreCase);
            // Only folders still wanted stay marked, so a folder dropped and then added again logs
            // its warning anew.
            _unwatchable.IntersectWith(desired);
            // The keys are copied first because the loop removes from the dictionary.
            foreach (string gone in _watchers.Keys.Where(k => !desired.Contains(k)).ToList()) {
                _watchers.Remove(gone, out FileSystemWatcher? watcher);
                watcher?.Dispose();
                _logger.LogInformation("Stopped watching {Path}", gone);
            }
            foreach (string folder in folders) {
                if (!_watchers.ContainsKey(folder)) TryStartWatcher(folder, true);
            }
        }

        // Outside the lock: the lifecycle watcher's own lock is taken by eject
        // callbacks, so the two are never held together.
        _eject?.Track(folders.Select(VolumeEjectWatch.RootOf).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Releases the OS watcher on every configured folder under <paramref name="root"/>
    /// so Windows will let the drive go, and keeps the drive's folders unwatched until
    /// the eject is cancelled or a drive arrives.
    /// </summary>
    internal void ReleaseRoot(string root) {
        lock (_watchersLock) {
            _releasedRoots.Add(root);
            foreach (string gone in _watchers.Keys
                         .Where(f => string.Equals(VolumeEjectWatch.RootOf(f), root, StringComparison.OrdinalIgnoreCase))
                         .ToList()) {
                _watchers.Remove(gone, out FileSystemWatcher? watcher);
                watcher!.Dispose();
                _logger.LogInformation("Stopped watching {Path}: its drive is being ejected", gone);
            }
        }
    }

    /// <summary>The eject was cancelled: the drive is staying, so watching resumes.</summary>
    internal void ResumeRoot(string root) {
        // The lock is taken only for the set; ApplyWatchers takes it again on its own thread.
        lock (_watchersLock) _releasedRoots.Remove(root);
        // ApplyWatchers starts OS watchers; on the caller's thread that would hold up
        // the eject notification. Give the work its own thread.
        _ = Task.Run(() => ApplyWatchers(null));
    }

    /// <summary>A drive arrived: no drive stays released, so the health check can adopt
    /// the folders on it again.</summary>
    internal void OnDriveArrived() {
        // Every released root is cleared at once; nothing is restarted here, and the health check
        // adopts the folders within HealthInterval.
        lock (_watchersLock) _releasedRoots.Clear();
    }

    /// <summary>Starts one folder's watcher if the OS will have it; false when the
    /// folder is unreachable (not yet created, no network place online) or its drive
    /// is being ejected.</summary>
    private bool TryStartWatcher(string folder, bool announce) {
        // Once disposed, neither the health check nor a restart starts a watcher again.
        if (_disposed) return false;
        // A drive being ejected stays unwatched until the eject is cancelled or a
        // drive arrives.
        string? root = VolumeEjectWatch.RootOf(folder);
        // Every caller holds _watchersLock, which this method relies on for _watchers,
        // _unwatchable and _releasedRoots.
        if (root != null && _releasedRoots.Contains(root)) return false;

        if (!Directory.Exists(folder)) {
            // Add is false when the folder is already marked, so the warning is logged once per
            // outage rather than on every health check.
            if (_unwatchable.Add(folder)) _logger.LogWarning("Cannot watch non-existent folder: {Path}", folder);
            return false;
        }
        FileSystemWatcher? watcher = null;
        try {
            watcher = new FileSystemWatcher(folder) {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 65536
            };
            watcher.Created += (_, e) => OnFsEvent(e.FullPath, ChangeKind.Created);
            watcher.Changed += (_, e) => OnFsEvent(e.FullPath, ChangeKind.Changed);
            watcher.Deleted += (_, e) => OnFsEvent(e.FullPath, ChangeKind.Deleted);
            watcher.Renamed += (_, e) => OnFsEvent(e.FullPath, ChangeKind.Renamed, e.OldFullPath);
            // The configured folder is captured, so the failure event names the folder to restart,
            // not a path inside it.
            watcher.Error += (_, e) => OnWatcherError(folder, e.GetException());
            // Raising is enabled only after every handler is attached, so no event arrives
            // half-wired.
            watcher.EnableRaisingEvents = true;
        } catch (Exception ex) {
            // The watcher is still null when the constructor itself threw.
            watcher?.Dispose();
            if (_unwatchable.Add(folder)) _logger.LogError(ex, "Failed to start watcher for {Path}", folder);
            return false;
        }
        _watchers[folder] = watcher;
        // Restarts pass announce false, so a routine hourly restart logs nothing unless the folder
        // had been unwatchable.
        if (_unwatchable.Remove(folder) || announce) _logger.LogInformation("Watching {Path}", folder);
        return true;
    }

    /// <summary>Replaces one folder's watcher with a fresh one — the only restart that
    /// recovers a folder whose watcher the OS has stopped reporting, and the one the
    /// periodic restart (<see cref="RefreshInterval"/>) uses for every folder.
    /// False when the folder is no longer wanted or no longer reachable; the health
    /// check then starts it again once it is reachable.</summary>
    private bool RestartWatcher(string folder) {
        lock (_watchersLock) {
            // The old watcher stays alive until the new one is running; events both report in that
            // gap merge by path in _pending.
            _watchers.Remove(folder, out FileSystemWatcher? old);
            // A folder dropped from configuration is not restarted, but its old watcher is still
            // disposed.
            bool restarted = _folders.Contains(folder, StringComparer.OrdinalIgnoreCase)
                && TryStartWatcher(folder, false);
            old?.Dispose();
            return restarted;
        }
    }

    /// <summary>An OS watcher reported an error (an overflow is the usual one — the OS
    /// dropped events). Restart the watcher, then catch up the folder: nothing else
    /// recovers a watcher the OS has given up on.</summary>
    private void OnWatcherError(string folder, Exception? ex) {
        _logger.LogError(ex, "Watcher error on {Path}; restarting it", folder);
        // Handled on the consumer thread, where the periodic checks already run
        // catch-up: the restart covers everything after it, and the catch-up
        // reconciles whatever the lost events would have carried.
        _channel.Writer.TryWrite(new FileChangeEvent(folder, ChangeKind.WatcherFailed));
    }

    private void OnFsEvent(string path, ChangeKind kind, string? oldPath = null) {
        // A folder rename comes as a single event covering the whole subtree, so it is
        // handed on as a directory move rather than reindexed file by file.
        if (kind == ChangeKind.Renamed && oldPath is not null && Directory.Exists(path)) {
            _channel.Writer.TryWrite(new FileChangeEvent(path, ChangeKind.DirectoryMoved, oldPath));
            return;
        }
        // A folder created in place may bring content that raises no events of its own.
        if (kind == ChangeKind.Created && Directory.Exists(path)) {
            // No OldPath: dispatch wipes nothing, and the catch-up queued afterwards finds the new
            // content.
            _channel.Writer.TryWrite(new FileChangeEvent(path, ChangeKind.DirectoryMoved));
            return;
        }
        // Any other event on a folder carries nothing to index.
        if (kind != ChangeKind.Deleted && Directory.Exists(path)) return;

        // Deletions and renames pass unfiltered (a rename's old path still needs clearing, even
        // when its new name is a type the index does not read); everything else must be a type
        // the index reads.
        if (kind is not (ChangeKind.Deleted or ChangeKind.Renamed) && _mime.ResolveFromPath(path) is null) return;

        _channel.Writer.TryWrite(new FileChangeEvent(path, kind, oldPath));
    }

    /// <summary>Consumer loop. Each pass wakes on an event or, failing that, on a
    /// timeout. Exceptions escaping a pass are caught here, delayed, and the loop
    /// carries on: a dead consumer strands every queued change until the next app
    /// restart.</summary>
    private async Task RunConsumerAsync(CancellationToken ct) {
        // Both clocks start now, so the first health check and the first restart come one interval
        // after start, not on the first pass.
        _lastHealthCheck = _lastRefresh = DateTime.UtcNow;
        while (!ct.IsCancellationRequested) {
            try {
                await ConsumeOnceAsync(ct).ConfigureAwait(false);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                break;
            } catch (Exception ex) {
                _logger.LogError(ex, "Live watcher loop failed; carrying on");
                // The delay keeps a pass that throws every time from spinning the loop.
                try { await Task.Delay(FlushPollInterval, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>One pass: merge what the channel has, heal, then flush every
    /// pending path whose debounce has expired — paths that are paused or suppressed
    /// stay held until a later pass.</summary>
    private async Task ConsumeOnceAsync(CancellationToken ct) {
        await ReadEventsAsync(ct).ConfigureAwait(false);
        await HealAsync(ct).ConfigureAwait(false);

        // Read after healing, because a catch-up may have taken a long time.
        DateTime now = DateTime.UtcNow;
        bool paused = _suppression.IsPaused;
        List<string>? due = null;
        int held = 0;
        // Due keys are collected first and removed afterwards, because removing from a dictionary
        // while enumerating it throws.
        foreach (var (key, entry) in _pending) {
            if (entry.DueAt > now) continue;
            // Paused holds every due entry; suppression holds only its own path.
            if (paused || _suppression.IsSuppressed(key)) {
                // Paused is operator intent: held indefinitely.
                held++;
                continue;
            }
            (due ??= new List<string>()).Add(key);
        }
        ReportHeld(held, paused, now);
        if (due == null) return;
        foreach (string key in due) {
            if (!_pending.Remove(key, out var change)) continue;
            // The +1 counts the change being dispatched, so subscribers see a non-zero count for
            // the whole dispatch; the finally reports the count without it.
            RaiseActivity(_pending.Count + 1);
            try {
                // On timeout WaitAsync throws TimeoutException, which is logged below, and the
                // consumer moves on; the change is already out of _pending and is not retried, and
                // the dispatch task itself stops only through ct.
                await Task.Run(() => DispatchAsync(key, change, ct), ct).WaitAsync(DispatchTimeout, ct).ConfigureAwait(false);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            } catch (Exception ex) {
                _logger.LogError(ex, "Failed dispatching change for {Path}", key);
            } finally {
                RaiseActivity(_pending.Count);
            }
            // Queued after the dispatch, so the old path is wiped before the catch-up indexes the
            // new location.
            if (change.Kind == ChangeKind.DirectoryMoved) {
                // The content of a moved or new folder raised no events of its own; a
                // catch-up of its watched folder finds it. An empty one has nothing to find.
                string? root = RootOf(key);
                if (root != null && !IsEmptyFolder(key)) _needCatchUp.Add(root);
            }
        }
    }

    private DateTime _lastHealthCheck;
    private DateTime _lastRefresh;
    private DateTime? _heldSince;
    private DateTime _lastHeldLog;

    /// <summary>Two periodic jobs off the event loop: the frequent health check
    /// starts a watcher for every folder that has none and queues a catch-up for each
    /// one it starts, and the periodic full restart puts every watcher back as a
    /// second net. Queued catch-ups then run, one folder at a time: events that
    /// fired while a folder had no watcher are not replayed by FileSystemWatcher
    /// or the OS.</summary>
    private async Task HealAsync(CancellationToken ct) {
        DateTime now = DateTime.UtcNow;

        if (now - _lastHealthCheck >= HealthInterval) {
            _lastHealthCheck = now;
            lock (_watchersLock) {
                foreach (string folder in _folders) {
                    // True only for a freshly started watcher, so a catch-up is queued just for
                    // folders that were unwatched.
                    if (!_watchers.ContainsKey(folder) && TryStartWatcher(folder, true))
                        _needCatchUp.Add(folder);
                }
            }
        }

        if (now - _lastRefresh >= RefreshInterval) {
            _lastRefresh = now;
            List<string> watched;
            // Snapshot under the lock; RestartWatcher takes the lock per folder. A successful
            // periodic restart queues no catch-up.
            lock (_watchersLock) watched = _watchers.Keys.ToList();
            foreach (string folder in watched) RestartWatcher(folder);
        }

        // While paused the queue is kept as it is and nothing runs.
        if (_needCatchUp.Count == 0 || _suppression.IsPaused) return;
        // A folder that other work is reading stays queued for a later pass.
        List<string> folders = _needCatchUp.ToList();

        // Iterates a copy because the loop removes from _needCatchUp.
        foreach (string folder in folders) {
            if (!_folders.Contains(folder, StringComparer.OrdinalIgnoreCase)) {
                _needCatchUp.Remove(folder);
                continue;
            }
            // A suppressed folder stays in the set for a later pass.
            if (_suppression.IsSuppressed(folder)) continue;
            // Removed before running, so a failed catch-up is logged and not retried until the
            // folder is queued again.
            _needCatchUp.Remove(folder);
            try {
                int changes = await _catchUp.RunAsync(folder, ct).ConfigureAwait(false);
                _logger.LogInformation("Watching {Path} again: {Count} missed change(s) caught up", folder, changes);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            } catch (Exception ex) {
                _logger.LogError(ex, "Catch-up after a watcher restart failed for {Path}", folder);
            }
        }
        RaiseActivity(_pending.Count);
    }

    /// <summary>Points out that nothing is happening on purpose, at most every
    /// <see cref="HeldLogInterval"/> — silent holding is what hides interrupted
    /// work, but the half-hour statement must not be twice a second.</summary>
    private void ReportHeld(int held, bool paused, DateTime now) {
        if (held == 0) {
            // Reset so the next stretch counts from its own start.
            _heldSince = null;
            return;
        }
        // Only the first held pass of a stretch sets both fields, so the first log comes a full
        // interval in: it reports 30 min, then 60 min.
        _heldSince ??= _lastHeldLog = now;
        if (now - _lastHeldLog < HeldLogInterval) return;
        _lastHeldLog = now;
        _logger.LogInformation("{Count} live change(s) held for {Minutes} min: {Reason}",
            held, (int)(now - _heldSince.Value).TotalMinutes, paused ? "indexing is paused" : "their folder is being read");
    }

    /// <summary>A folder with nothing in it holds nothing that a catch-up could find.</summary>
    private static bool IsEmptyFolder(string path) {
        try {
            return !Directory.EnumerateFileSystemEntries(path).Any();
        } catch (DirectoryNotFoundException) {
            return true; // gone again — the event that asked for the scan was a wash
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false; // unreadable: leave the check to the catch-up
        }
    }

    /// <summary>The configured watched folder above <paramref name="path"/>, the
    /// attribution every folder-level catch-up is recorded under. Null for a path under
    /// none (possible only across a reconfiguration).</summary>
    string? RootOf(string path) =>
        _folders.FirstOrDefault(f => path.StartsWith(
            f.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>Waits for events — at most <see cref="FlushPollInterval"/> while changes are
    /// pending, so their debounce can expire, and <see cref="HealthInterval"/> otherwise —
    /// then drains and merges what the channel has.</summary>
    private async Task ReadEventsAsync(CancellationToken ct) {
        using var wake = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // While changes are pending the wait is 200 ms, so a 600 ms debounce is checked within
        // about 200 ms of expiring; with nothing pending it is HealthInterval, so the health check
        // still runs with no events.
        wake.CancelAfter(_pending.Count > 0 ? FlushPollInterval : HealthInterval);
        try {
            // A timeout of the wake source returns quietly; only cancellation of ct propagates.
            if (!await _channel.Reader.WaitToReadAsync(wake.Token).ConfigureAwait(false)) {
                // Writer completed: no more events are coming.
                return;
            }
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }

        // Drain everything the channel already has, merging as we go.
        bool merged = false;
        // Draining everything in one go lets a burst merge before any of it is flushed.
        while (_channel.Reader.TryRead(out var evt)) {
            if (evt.Kind == ChangeKind.WatcherFailed) {
                // Restart the failed watcher; once it runs again, a catch-up finds
                // whatever the lost events carried.
                if (RestartWatcher(evt.Path)) _needCatchUp.Add(evt.Path);
                continue;
            }
            if (MergeEvent(_pending, evt)) merged = true;
        }
        if (merged) RaiseActivity(_pending.Count);
    }

    /// <summary>Merges the new event into the existing pending entry (see
    /// <see cref="MergeKinds"/>) and pushes its debounce deadline out. Returns true if
    /// the pending count changed, so the caller can raise an activity tick.</summary>
    private static bool MergeEvent(Dictionary<string, PendingChange> pending, FileChangeEvent evt) {
        // Each merge pushes the deadline out, so a file written continuously waits for 600 ms of
        // quiet. Events at 0, 400 and 800 ms flush no earlier than 1400 ms.
        DateTime due = DateTime.UtcNow + DebounceWindow;
        if (pending.TryGetValue(evt.Path, out var existing)) {
            ChangeKind? merged = MergeKinds(existing.Kind, evt.Kind);
            if (merged is null) {
                // Returns true because the pending count dropped.
                pending.Remove(evt.Path); // create-then-delete before flush — a no-op
                return true;
            }

            // Returns false: the entry was replaced, not added, so the count is unchanged. An
            // earlier OldPath is kept unless the new event brings one.
            pending[evt.Path] = existing with { Kind = merged.Value, DueAt = due, OldPath = evt.OldPath ?? existing.OldPath };
            return false;
        }
        pending[evt.Path] = new PendingChange(evt.Kind, due, evt.OldPath);
        return true;
    }

    /// <summary>Folds a new event into an entry already in the pending set.
    /// <list type="bullet">
    ///   <item>Created + Deleted -> removed (create-then-delete = no-op)</item>
    ///   <item>Created + anything else -> Created</item>
    ///   <item>anything else + Deleted -> Deleted</item>
    ///   <item>Renamed + Changed or Created -> Renamed (the old path still needs clearing)</item>
    ///   <item>otherwise -> the newer event</item>
    /// </list>
    /// Returns null when the merged result is "remove the entry".</summary>
    private static ChangeKind? MergeKinds(ChangeKind first, ChangeKind second) => (first, second) switch {
        (ChangeKind.Created, ChangeKind.Deleted) => null,
        (ChangeKind.Created, _) => ChangeKind.Created,
        (_, ChangeKind.Deleted) => ChangeKind.Deleted,
        (ChangeKind.Renamed, ChangeKind.Changed or ChangeKind.Created) => ChangeKind.Renamed,
        _ => second
    };

    /// <summary>Tells subscribers the pending count, including a drop to zero, so they
    /// can see the queue empty without polling. Every emit point goes through here.
    /// Each subscriber is called in turn; one that throws is logged and the rest still
    /// run.</summary>
    private void RaiseActivity(int total) {
        // Copied once, so an unsubscribe during the raise cannot change the list being walked.
        EventHandler<WatcherActivity>? handler = ActivityChanged;
        if (handler is null) return;

        WatcherActivity activity = new(total > 0, total);
        foreach (EventHandler<WatcherActivity> d in handler.GetInvocationList()) {
            try { d(this, activity); }
            catch (Exception ex) { _logger.LogError(ex, "A watcher activity subscriber failed"); }
        }
    }

    /// <summary>Applies one debounced change to the index.</summary>
    private async Task DispatchAsync(string path, PendingChange change, CancellationToken ct) {
        switch (change.Kind) {
            case ChangeKind.Created:
            case ChangeKind.Changed:
                await _index.IndexSingleFileAsync(path, ct).ConfigureAwait(false);
                break;
            // A deleted path can no longer be checked for being a file or a folder, so both its
            // file entry and any folder data are cleared.
            case ChangeKind.Deleted:
                await _index.RemoveFileAsync(path, ct).ConfigureAwait(false);
                await _index.WipeFolderDataAsync(path, ct).ConfigureAwait(false);
                // A delete folded over a rename: the old path is cleared too once
                // nothing is left there.
                if (change.OldPath is not null
                    && !File.Exists(change.OldPath) && !Directory.Exists(change.OldPath)) {
                    await _index.RemoveFileAsync(change.OldPath, ct).ConfigureAwait(false);
                    await _index.WipeFolderDataAsync(change.OldPath, ct).ConfigureAwait(false);
                }
                break;
            case ChangeKind.Renamed:
                if (change.OldPath is not null)
                    await _index.RemoveFileAsync(change.OldPath, ct).ConfigureAwait(false);
                await _index.IndexSingleFileAsync(path, ct).ConfigureAwait(false);
                break;
            // Only the stale data is wiped here; the folder's content is indexed by the catch-up
            // queued after dispatch.
            case ChangeKind.DirectoryMoved:
                if (change.OldPath is not null)
                    // The folder's data under its old path is stale.
                    await _index.WipeFolderDataAsync(change.OldPath, ct).ConfigureAwait(false);
                break;
        }
    }

    public async ValueTask DisposeAsync() {
        // The consumer is stopped first, then eject callbacks end, so neither can restart a
        // watcher while they are disposed.
        _cts?.Cancel();
        _eject?.Dispose();
        _eject = null;

        lock (_watchersLock) {
            _disposed = true; // no watcher is started after this — nothing restarts the watchers below
            foreach (var w in _watchers.Values) w.Dispose();
            _watchers.Clear();
        }

        if (_consumerTask != null) {
            try { await _consumerTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }

        // Disposed only after the consumer has finished, since ReadEventsAsync links its wake
        // source to this token.
        _cts?.Dispose();
        _cts = null;
    }
}
