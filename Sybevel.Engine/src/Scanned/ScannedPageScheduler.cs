using Microsoft.Extensions.Logging;
using Sybevel.Engine.Indexing;

namespace Sybevel.Engine.Scanned;

/// <summary>
/// Reads the scanned pages in the background and says where that has got to.
/// </summary>
/// <remarks>
/// A loop started on the first <see cref="Nudge" />: it waits to be woken, waits while
/// indexing is busy, has a pass done, and goes around again while a pass comes back
/// stopped short. Indexing finishing and the folder watcher going idle wake it. The
/// <see cref="Changed" /> event is raised through the UI post.
///
/// Its status is about files, not pages: the files left to read. The count goes back to
/// zero when a pass ends.
/// </remarks>
public sealed class ScannedPageScheduler : IScannedReadingStatus, IAsyncDisposable
{
    readonly IScannedPagePass _pass;
    readonly IIndexQueueService _queue;
    readonly Action<Action> _uiPost;
    readonly ILogger<ScannedPageScheduler> _logger;
    readonly TimeSpan _busyRetry;

    // The lock is what Nudge and DisposeAsync meet on, and so is what gives the loop task
    // to whichever of them got there first. The semaphore is only never lost: a release
    // made while the loop is running waits for its next turn.
    readonly SemaphoreSlim _wake = new(0);
    readonly object _lock = new();
    readonly CancellationTokenSource _stop = new();
    readonly FolderWatcherService? _watcher;
    Task? _loop;

    // Other indexing work the queue does not report; a pass waits while it runs.
    readonly Func<bool> _otherIndexWork;

    public ScannedPageScheduler(
        IScannedPagePass pass,
        IIndexQueueService queue,
        Action<Action> uiPost,
        ILogger<ScannedPageScheduler> logger,
        FolderWatcherService? watcher = null,
        Func<bool>? otherIndexWork = null)
        : this(pass, queue, uiPost, logger, watcher, TimeSpan.FromSeconds(30), otherIndexWork) { }

    internal ScannedPageScheduler(
        IScannedPagePass pass,
        IIndexQueueService queue,
        Action<Action> uiPost,
        ILogger<ScannedPageScheduler> logger,
        FolderWatcherService? watcher,
        TimeSpan busyRetry,
        Func<bool>? otherIndexWork = null)
    {
        _otherIndexWork = otherIndexWork ?? (() => false);
        _pass = pass;
        _queue = queue;
        _uiPost = uiPost;
        _logger = logger;
        _busyRetry = busyRetry;
        _watcher = watcher;

        // Indexing finishing is the common way for there to be saved text to put back.
        _queue.QueueEmptied += OnQueueEmptied;
        if (_watcher != null) _watcher.ActivityChanged += OnWatcherActivity;
    }

    // Written by the loop in SetFilesLeft; read on any thread.
    int _filesLeft;

    /// <returns>Files left to read, counted from the first one the loop looks at.</returns>
    public int FilesLeft => Volatile.Read(ref _filesLeft);

    public event EventHandler? Changed;

    /// <summary>Get the loop running, or wake an idle one to look again.</summary>
    /// <remarks>
    /// Waking a loop that is not idle is the point, not a coincidence: while only
    /// <see cref="IsBusy" /> holds it the timer below is what catches the next look, and
    /// then it is up to 30 seconds away. A page handed to a pass is one its own loop
    /// would otherwise read only when indexing happened to empty the queue.
    /// </remarks>
    public void Nudge()
    {
        lock (_lock)
        {
            // Once DisposeAsync has cancelled, no loop starts and the semaphore it later disposes
            // is never released.
            if (_stop.IsCancellationRequested) return;

            // Started under the lock, so DisposeAsync sees either no loop or this one.
            _loop ??= Task.Run(() => LoopAsync(_stop.Token));
            // The count is held at one at most. Any number of nudges during a pass give one more
            // look, not one each.
            if (_wake.CurrentCount == 0) _wake.Release();
        }
    }

    /// <summary>
    /// Indexing or embedding still has the models: a pass would wait inside its own read
    /// all through that, and a fill wants the models too.
    /// </summary>
    internal bool IsBusy => _queue.IsActive || _queue.IsPaused || _watcherBusy || _otherIndexWork();

    /// <summary>
    /// Whether the folder watcher is busy; its going idle wakes the loop.
    /// </summary>
    /// <remarks>
    /// Idle only: a drag of files in keeps the watcher busy, and waking for each one would
    /// be wasted work.
    /// </remarks>
    volatile bool _watcherBusy;

    void OnWatcherActivity(object? sender, WatcherActivity e)
    {
        // Set before the nudge, so the woken loop already sees the watcher idle.
        _watcherBusy = e.IsActive;
        if (!e.IsActive) Nudge();
    }

    async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _wake.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                while (true)
                {
                    // Busy is polled: a pass started now would only wait inside its reads.
                    while (IsBusy)
                    {
                        // A nudge ends the wait early. On stop this throws, and the catch below
                        // ends the loop.
                        await _wake.WaitAsync(_busyRetry, ct).ConfigureAwait(false);
                    }

                    var outcome = await _pass
                        .RunAsync(() => IsBusy || ct.IsCancellationRequested, SetFilesLeft, ct)
                        .ConfigureAwait(false);
                    if (outcome != ScanPassOutcome.Stopped) break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // The failure is logged and the loop goes back to waiting for a wake, so later
                // nudges still get a pass.
                _logger.LogError(ex, "Reading scanned pages failed");
            }
            finally
            {
                // The status goes back to zero however the pass ended, including a stop.
                SetFilesLeft(0);
            }
        }
    }

    void SetFilesLeft(int n)
    {
        // Changed is raised only when the count actually changes. Exchange makes the compare and
        // the write one step.
        if (Interlocked.Exchange(ref _filesLeft, n) == n) return;
        _uiPost(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    void OnQueueEmptied(object? sender, QueueCompletion e) => Nudge();

    /// <summary>
    /// Stops reading and waits for the loop to end.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Unhooked first, so neither source nudges during shutdown.
        _queue.QueueEmptied -= OnQueueEmptied;
        if (_watcher != null) _watcher.ActivityChanged -= OnWatcherActivity;

        Task? loop;
        lock (_lock)
        {
            // A Nudge racing this either started the loop before, and it is awaited, or sees the
            // cancel and does nothing.
            _stop.Cancel();
            loop = _loop;
        }

        if (loop != null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Scanned-page reading did not stop cleanly"); }
        }

        // Disposed only after the loop has ended, so the loop never touches them disposed.
        _stop.Dispose();
        _wake.Dispose();
    }
}
