namespace Sybevel.App.ViewModels;

/// <summary>
/// The one search run that counts: starting a run cancels the one before it, so a late answer
/// from an older query can be told apart and dropped.
/// </summary>
public sealed class SearchRuns
{
    private CancellationTokenSource? _current;

    /// <summary>Cancels the previous run and returns the new current one.</summary>
    public CancellationTokenSource Start()
    {
        var run = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _current, run);
        previous?.Cancel();
        return run;
    }

    public bool IsCurrent(CancellationTokenSource run) => ReferenceEquals(Volatile.Read(ref _current), run);

    /// <summary>Disposes a finished run, and forgets it when it is still the current one.</summary>
    public void Finish(CancellationTokenSource run)
    {
        Interlocked.CompareExchange(ref _current, null, run);
        run.Dispose();
    }

    /// <summary>Cancels the current run, if any.</summary>
    public void Cancel() => Volatile.Read(ref _current)?.Cancel();
}
