using System.Diagnostics;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// An <see cref="IProgress{T}"/> that passes reports on at most once per interval. The first report, any report made after
/// the interval has passed, and <see cref="ReportFinal"/> are the ones that get through.
/// </summary>
/// <remarks>
/// Reports in between are dropped; progress only moves forward, so nothing that matters is lost.
/// </remarks>
public sealed class ThrottledProgress<T> : IProgress<T> where T : class
{
    private readonly IProgress<T> _inner;
    private readonly TimeSpan _minInterval;
    private long _lastReportTicks;

    public ThrottledProgress(IProgress<T> inner, TimeSpan minInterval)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
        _minInterval = minInterval;
        // The clock starts one interval back, so the very first report goes through.
        _lastReportTicks = Stopwatch.GetTimestamp() - (long)(minInterval.TotalSeconds * Stopwatch.Frequency);
    }

    /// <inheritdoc />
    public void Report(T value)
    {
        var now = Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref _lastReportTicks);
        // GetElapsedTime turns the tick difference into a TimeSpan. With a 250 ms interval, a
        // report 100 ms after the last one is dropped.
        if (Stopwatch.GetElapsedTime(last, now) < _minInterval)
        {
            return;
        }

        // Interlocked.CompareExchange rather than an unconditional write: of two reports arriving at once, only the one
        // that still sees the timestamp it read is let through.
        if (Interlocked.CompareExchange(ref _lastReportTicks, now, last) == last)
        {
            _inner.Report(value);
        }
    }

    /// <summary>Always passes the value on, and starts the interval again from now.</summary>
    public void ReportFinal(T value)
    {
        // The stamp is moved before the report goes out, so a regular Report racing with it is
        // held back for a full interval.
        Interlocked.Exchange(ref _lastReportTicks, Stopwatch.GetTimestamp());
        _inner.Report(value);
    }
}
