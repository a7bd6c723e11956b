using Sybevel.Engine.Indexing;
using Sybevel.Engine.Storage;
using Microsoft.Extensions.Logging;

namespace Sybevel.App.Services.FolderTree;

/// <summary>
/// What the folder list shows, kept current as indexing runs instead of
/// being read once when the window opens.
/// </summary>
public sealed class FolderTreeService : IDisposable
{
    /// The window lives as long as the app, so this must be unsubscribed from
    /// whatever it listens to or every queue and settings change after the
    /// first keeps it alive.
    private readonly ILibraryQueries _library;
    private readonly IIndexQueueService _queue;
    private readonly AppStateService _state;
    private readonly FolderWatcherService? _watcher;
    private readonly Action<Action> _postToUi;
    private readonly ILogger<FolderTreeService> _logger;

    /// <summary>
    /// Each file that lands must not re-read the database. The cost was never
    /// the building. It was waking it, many times a second, on every file.
    /// </summary>
    private static readonly TimeSpan Coalesce = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// 1 while a refresh is waiting out its delay and 0 otherwise. It is an int so Interlocked can
    /// swap it.
    /// </summary>
    private int _refreshQueued;

    /// <summary>
    /// Nothing is read here. Roots stays empty and IsLoaded false until RefreshAsync is called or
    /// one of the subscribed events fires.
    /// </summary>
    public FolderTreeService(
        ILibraryQueries library,
        IIndexQueueService queue,
        AppStateService state,
        Action<Action> postToUi,
        ILogger<FolderTreeService> logger,
        FolderWatcherService? watcher = null)
    {
        _library = library;
        _queue = queue;
        _state = state;
        _postToUi = postToUi;
        _logger = logger;
        _watcher = watcher;

        _queue.FolderStateChanged += OnQueueChanged;
        _queue.QueueEmptied += OnQueueEmptied;
        _state.FoldersChanged += OnFoldersChanged;

        // The watcher already knows whether it is still watching, so the list
        // is refreshed from it rather than worked out here.
        if (_watcher != null) _watcher.ActivityChanged += OnWatcherActivity;
    }

    /// The folders, ready to render. Replaced wholesale after each refresh so
    /// the UI never sees one half-built.
    public IReadOnlyList<FolderNode> Roots { get; private set; } = Array.Empty<FolderNode>();

    /// <summary>Raised on the window thread (it is posted, not assumed), after <see cref="Roots"/> has changed.</summary>
    public event EventHandler? Changed;

    /// The files across every top folder.
    public int TotalFiles => Roots.Sum(r => r.FileCount);

    /// True while anything is still being read.
    public bool IsIndexing => Roots.Any(r => r.Status is FolderStatus.Indexing or FolderStatus.Waiting);

    /// True when indexing has been stopped. Carried from the queue's state
    /// rather than watching the button, so the window is right the moment it
    /// opens and cannot disagree with the status strip.
    public bool IsPaused => _queue.IsPaused;

    /// True once a refresh has filled the list.
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Searches top folders and their direct children only, ignoring case. A top folder is checked
    /// before its own subfolders.
    /// </summary>
    public FolderNode? Find(string? path) =>
        path == null ? null :
        Roots.SelectMany(r => r.Children.Prepend(r))
             .FirstOrDefault(n => string.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase));

    /// The top folder holding the given path, or none.
    public FolderNode? RootOf(string? path) =>
        path == null ? null :
        Roots.FirstOrDefault(r => PathScope.Contains(r.Path, path));

    /// <summary>
    /// A cancelled read is dropped quietly and leaves the previous Roots and IsLoaded as they were.
    /// A failed one leaves them too, and is logged here, since the app's callers do not await it.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // The query runs on the thread pool so a caller on the window thread is not held up by
            // the database.
            var summaries = await Task.Run(() => _library.GetFolderSummariesAsync(ct), ct).ConfigureAwait(false);
            var tree = Build(
                summaries,
                path => _queue.GetState(path) ?? new FolderQueueState { Path = path, Status = FolderQueueStatus.UpToDate },
                _queue.GetPendingQueue(),
                _queue.IsPaused,
                SourceClassifier.Classify);
            // Roots, IsLoaded and Changed all move together on the window thread, so a handler
            // never sees a new list with an old flag.
            _postToUi(() =>
            {
                Roots = tree;
                IsLoaded = true;
                Changed?.Invoke(this, EventArgs.Empty);
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogWarning(ex, "Refreshing the folder list failed"); }
    }

    /// <summary>
    /// Pure so it can be tested without a database or a UI thread. Everything
    /// Sybevel knows about a folder, from the library and the queue, as well
    /// as one flat row can carry without losing the structure two of them
    /// have (a top folder and its subfolders), or the reason one failed.
    /// </summary>
    internal static IReadOnlyList<FolderNode> Build(
        IReadOnlyList<RootFolderSummary> summaries,
        Func<string, FolderQueueState> stateOf,
        IReadOnlyList<string> pending,
        bool paused,
        Func<string, FileSource> classify)
    {
        var folders = new List<FolderNode>(summaries.Count);
        foreach (var s in summaries)
        {
            var state = stateOf(s.Path);
            var queued = pending.Any(p => string.Equals(p, s.Path, StringComparison.OrdinalIgnoreCase));
            var lastScanned = state.LastScannedAt ?? s.LastScannedAt;
            var status = StatusOf(state.Status, queued, paused, s.LastScannedAt ?? state.LastScannedAt);
            // Times are Unix seconds. With no time from either source the folder has never been
            // scanned and LastUpdated stays null.
            var updated = lastScanned is { } t
                ? DateTimeOffset.FromUnixTimeSeconds(t)
                : (DateTimeOffset?)null;

            // The classifier reads paths inside a folder, so the folder's own path is given with a
            // closing separator: the OneDrive folder itself counts as cloud too.
            var cloud = classify(s.Path + Path.DirectorySeparatorChar) == FileSource.OneDrive;
            // Subfolders have no queue state of their own. They take the top folder's cloud flag,
            // status and time, sorted by name ignoring case in the current culture.
            var children = s.SubFolders
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => new FolderNode
                {
                    Path = c.Path,
                    Name = c.Name,
                    FileCount = c.FileCount,
                    IsRoot = false,
                    IsCloud = cloud,
                    Status = status,
                    LastUpdated = updated
                })
                .ToList();

            // Indexed adds skipped files to indexed ones: 80 indexed and 20 skipped of 150
            // discovered gives 100 against 150. A running folder also counts as queued.
            folders.Add(new FolderNode
            {
                Path = s.Path,
                Name = NameOf(s.Path),
                FileCount = s.FileCount,
                IsRoot = true,
                IsCloud = cloud,
                Status = status,
                IsQueued = queued || state.Status == FolderQueueStatus.Scanning,
                LastUpdated = updated,
                ErrorText = status == FolderStatus.Failed
                    ? "Could not index this folder. Check it is still there."
                    : null,
                // These are read now and sit still until the next refresh,
                // which a queue change makes.
                Indexed = status == FolderStatus.Indexing
                    ? state.FilesIndexed + state.FilesSkipped : 0,
                Discovered = status == FolderStatus.Indexing
                    ? state.FilesDiscovered : 0,
                Children = children
            });
        }

        // A folder on this PC comes before one in the cloud, each keeping the
        // order the library gave.
        return folders.Where(r => !r.IsCloud)
            .Concat(folders.Where(r => r.IsCloud)).ToList();
    }

    /// One state, not a branch per fact, so what a folder shows is worked
    /// out in one place and cannot disagree between a badge and its count.
    internal static FolderStatus StatusOf(
        FolderQueueStatus status, bool queued, bool paused, long? lastScanned)
        => status switch
        {
            FolderQueueStatus.Error => FolderStatus.Failed,
            FolderQueueStatus.Scanning => paused ? FolderStatus.Paused : FolderStatus.Indexing,
            FolderQueueStatus.UpToDate or FolderQueueStatus.Pending when queued => paused ? FolderStatus.Paused : FolderStatus.Waiting,
            // Known and never scanned is not an error, it is a gap: say so.
            FolderQueueStatus.UpToDate or FolderQueueStatus.Pending => lastScanned == null ? FolderStatus.Waiting : FolderStatus.Idle,
            _ => FolderStatus.Idle
        };

    /// <summary>
    /// Trailing separators are cut first, so "C:\Docs\" gives "Docs". On Windows a drive root has
    /// no file name, so "C:\" comes back as "C:\".
    /// </summary>
    internal static string NameOf(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var name = System.IO.Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed + "\\" : name;
    }

    private void QueueRefresh()
    {
        // Ask the database once after a burst of changes, not on every file,
        // and only one asking at a time.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // Changes that land during these 250 ms are absorbed by this one refresh.
            await Task.Delay(Coalesce).ConfigureAwait(false);
            // Cleared before reading, not after, so a change that arrives mid-read schedules
            // another refresh instead of being missed.
            Interlocked.Exchange(ref _refreshQueued, 0);
            await RefreshAsync().ConfigureAwait(false);
        });
    }

    private void OnQueueChanged(object? sender, FolderQueueState e) => QueueRefresh();
    private void OnQueueEmptied(object? sender, QueueCompletion e) => QueueRefresh();
    private void OnFoldersChanged(object? sender, EventArgs e) => QueueRefresh();

    private void OnWatcherActivity(object? sender, WatcherActivity e)
    {
        // Refresh when the watcher goes quiet, so whether folders are being
        // watched is decided again rather than once at startup.
        if (!e.IsActive) QueueRefresh();
    }

    /// <summary>
    /// Removes exactly what the constructor added, including the watcher handler only when a
    /// watcher was given.
    /// </summary>
    public void Dispose()
    {
        _queue.FolderStateChanged -= OnQueueChanged;
        _queue.QueueEmptied -= OnQueueEmptied;
        _state.FoldersChanged -= OnFoldersChanged;
        if (_watcher != null) _watcher.ActivityChanged -= OnWatcherActivity;
    }
}
