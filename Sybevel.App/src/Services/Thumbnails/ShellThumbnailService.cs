using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;

namespace Sybevel.App.Services.Thumbnails;

/// <summary>
/// Gets document thumbnails from the shell's own registered thumbnail handlers — the ones that draw
/// the first page of a Word document, a slide of a deck, the cover of an e-book — and falls back to
/// nothing for every other type, so the pane shows a type icon instead.
///
/// A known problem with that design: every registered handler runs inside the calling process. A
/// handler that deadlocks freezes whatever thread asked. The fix is a boundary: calls run one at a
/// time on a worker that owns its own apartment, a call that outlives its budget is abandoned, and
/// abandoning it replaces the worker so the next document is not queued behind the stuck one. The
/// worker blocked inside the stuck handler comes back only when that handler finally returns —
/// parking a thread that has already had its answer is the cost, a wedged window is not.
/// </summary>
public sealed class ShellThumbnailService : IThumbnailService
{
    private const int CacheCapacity = 64;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(1.5);

    private readonly ILogger<ShellThumbnailService> _logger;
    private readonly ThumbnailCache<Bitmap> _cache = new(CacheCapacity);
    private readonly object _workerGate = new();
    private readonly TimeSpan _timeout;
    private StaWorker? _worker;
    private int _shellCalls;

    /// <summary>The shell calls actually made: a second click on a cached document answers from memory and adds nothing.</summary>
    internal int ShellCalls => Volatile.Read(ref _shellCalls);

    public ShellThumbnailService(ILogger<ShellThumbnailService> logger)
        : this(logger, DefaultTimeout) { }

    internal ShellThumbnailService(ILogger<ShellThumbnailService> logger, TimeSpan timeout)
    {
        _logger = logger;
        _timeout = timeout;
    }

    public async Task<IImage?> GetAsync(string path, int sizePx, CancellationToken ct)
    {
        // Off Windows there is no shell to ask, so every request ends at the type icon; the rest
        // of this class is Windows-only.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path) || sizePx <= 0) return null;

        try
        {
            // The file-system lookup runs off the caller's thread. A missing file yields no key
            // and no thumbnail.
            var key = await Task.Run(() => ThumbnailKey.For(path, sizePx), ct).ConfigureAwait(false);
            if (key is null) return null;
            // A cached null also counts as a hit, so a type with no handler is not asked again
            // until the file changes.
            if (_cache.TryGet(key.Value, out var hit)) return hit;

            var worker = CurrentWorker();
            var answer = Enqueue(worker, key.Value, ct);
            try
            {
                // Cancellation leaves the worker in place and returns null through the outer
                // catch. Only the timeout counts as a stall.
                return await answer.WaitAsync(_timeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogDebug("Thumbnail handler for {Extension} took over {Timeout}; showing the icon",
                    Path.GetExtension(path), _timeout);
                Replace(worker);
                return null;
            }
        }
        catch (OperationCanceledException) { return null; }
        // A failing handler costs the pane its icon at worst — never the window.
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Thumbnail request failed for a {Extension} file", Path.GetExtension(path));
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private StaWorker CurrentWorker()
    {
        // Created lazily under the lock, so concurrent first requests share one worker.
        lock (_workerGate) return _worker ??= new StaWorker();
    }

    /// <summary>
    /// When the current worker is the one that stalled, it is retired — it finishes whatever the
    /// handler eventually returns and winds itself down — and the next request starts a fresh one.
    /// A timeout on an already-replaced worker asks for nothing: its replacement has not stalled.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void Replace(StaWorker stuck)
    {
        lock (_workerGate)
        {
            // Another request that timed out on the same worker has already replaced it.
            if (!ReferenceEquals(_worker, stuck)) return;
            stuck.Retire();
            _worker = new StaWorker();
        }
    }

    [SupportedOSPlatform("windows")]
    private Task<Bitmap?> Enqueue(StaWorker worker, ThumbnailKey key, CancellationToken ct)
    {
        // Continuations run asynchronously so an awaiting caller never resumes on the worker
        // thread and holds it up.
        var done = new TaskCompletionSource<Bitmap?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!worker.Post(() =>
        {
            // A request cancelled while queued skips the shell entirely.
            if (ct.IsCancellationRequested) { done.TrySetCanceled(ct); return; }
            // Another request for the same key may have been answered while this one queued.
            if (_cache.TryGet(key, out var hit)) { done.TrySetResult(hit); return; }

            // Counted only when the handler is really invoked, after both early exits.
            Interlocked.Increment(ref _shellCalls);
            var bitmap = Load(key);
            _cache.Set(key, bitmap);
            done.TrySetResult(bitmap);
        }))
        {
            // Post fails only once the worker is retired and its queue completed, so the request
            // gets the icon at once.
            done.TrySetResult(null);
        }
        return done.Task;
    }

    [SupportedOSPlatform("windows")]
    private Bitmap? Load(ThumbnailKey key)
    {
        try
        {
            var pixels = ShellThumbnailReader.TryRead(key.Path, key.SizePx, out var hr);
            if (pixels is null)
            {
                _logger.LogDebug("No shell thumbnail for a {Extension} file (0x{Hr:X8})", Path.GetExtension(key.Path), hr);
                return null;
            }
            return ToBitmap(pixels);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Shell thumbnail failed for a {Extension} file", Path.GetExtension(key.Path));
            return null;
        }
    }

    /// <summary>
    /// Avalonia's bitmap copies the rows it is given and takes the stride explicitly, so the pixels
    /// need no extra copy here — the array is pinned only for the duration of the constructor.
    /// </summary>
    private static Bitmap ToBitmap(ThumbnailPixels pixels)
    {
        var pin = GCHandle.Alloc(pixels.Bgra, GCHandleType.Pinned);
        try
        {
            // The stride is width × 4 because the pixels are tightly packed BGRA.
            return new Bitmap(
                PixelFormat.Bgra8888, pixels.Alpha, pin.AddrOfPinnedObject(),
                new PixelSize(pixels.Width, pixels.Height),
                new Vector(96, 96), pixels.Width * 4);
        }
        finally
        {
            pin.Free();
        }
    }
}

/// <summary>
/// One worker thread in its own apartment, one call at a time. Retiring it is the only way out
/// of a handler that will not return — there is no safe way to take back a thread the shell owns.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class StaWorker
{
    private readonly Channel<Action> _queue = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions { SingleReader = true });
    private volatile bool _retired;

    public StaWorker()
    {
        // A background thread, so a worker stuck in a handler cannot hold the process open at
        // exit.
        var thread = new Thread(Run) { IsBackground = true, Name = "Sybevel thumbnails (STA)" };
        // The apartment can only be set before the thread starts.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public bool Post(Action work) => _queue.Writer.TryWrite(work);

    public void Retire()
    {
        _retired = true;
        _queue.Writer.TryComplete();
    }

    private void Run()
    {
        var reader = _queue.Reader;
        // Blocking is fine on a thread that exists only for this queue. The wait reports false
        // once the queue is completed and empty, which ends the thread.
        while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
        {
            while (reader.TryRead(out var work))
            {
                // A stale Post that slipped in between the flag and the completion finds nothing to do.
                if (_retired) return;
                work();
            }
        }
    }
}
