using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace Sybevel.App.Services;

/// <summary>
/// One running Sybevel per data root: a named mutex held for the life of the process, and a
/// named pipe on which a second launch asks the first to show its window.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;

    private SingleInstanceGuard(Mutex mutex) => _mutex = mutex;

    /// <summary>
    /// The root is hashed, so the name is short, has no separators, and two roots that differ
    /// only in case or a trailing separator share one instance.
    /// </summary>
    public static string MutexNameFor(string dataRoot)
    {
        var key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot)).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return "Sybevel-" + hash[..16];
    }

    /// <summary>Null when another process holds the mutex for the whole of <paramref name="wait"/>.</summary>
    public static SingleInstanceGuard? TryAcquire(string name, TimeSpan wait)
    {
        var mutex = new Mutex(false, name);
        bool owned;
        try
        {
            owned = mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            // The previous holder died without releasing it; the mutex is ours now.
            owned = true;
        }

        if (owned) return new SingleInstanceGuard(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>True when the running instance took the request to show its window.</summary>
    public static bool SignalShow(string name)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName(name), PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(1000);
            pipe.WriteByte(1);
            pipe.Flush();
            return true;
        }
        catch (Exception ex)
        {
            Log.Information(ex, "The running instance did not answer the show request");
            return false;
        }
    }

    /// <summary>
    /// Calls <paramref name="onShow"/> on a pool thread each time a second launch signals, until
    /// the returned handle is disposed.
    /// </summary>
    public static IDisposable ListenForShow(string name, Action onShow)
    {
        var cts = new CancellationTokenSource();
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(PipeName(name), PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    await server.ReadAsync(new byte[1], token).ConfigureAwait(false);
                    onShow();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A pipe that cannot be made now is tried again shortly rather than spun on.
                    Log.Warning(ex, "Show listener failed; retrying");
                    try { await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        });
        return new Listener(cts);
    }

    private static string PipeName(string name) => name + "-show";

    public void Dispose()
    {
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        _mutex.Dispose();
    }

    private sealed class Listener(CancellationTokenSource cts) : IDisposable
    {
        public void Dispose()
        {
            cts.Cancel();
            cts.Dispose();
        }
    }
}
