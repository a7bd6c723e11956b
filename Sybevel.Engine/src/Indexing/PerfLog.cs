/*
 * Writes per-file stage timings as CSV rows, plus a summary line starting with "#", into a
 * timestamped file in the database directory. If that file cannot be opened, the writer stays null
 * and every record call is dropped without error. Writes and Dispose take the same lock, so rows
 * from concurrent callers never interleave and no write lands on a disposed writer.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Sybevel.Engine.Indexing;

/// <summary>One CSV of per-file stage timings per scan, written beside the database.</summary>
public sealed class PerfLog : IDisposable
{
    private readonly StreamWriter? _writer;
    private readonly object _gate = new();

    public PerfLog(string dbDirectory, ILogger logger)
    {
        LogPath = Path.Combine(dbDirectory, $"perf-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        try
        {
            _writer = new StreamWriter(new FileStream(LogPath, FileMode.Create, FileAccess.Write, FileShare.Read));
            _writer.WriteLine("path,mime,size_bytes,chunks,hash_ms,parse_ms,chunk_ms,embed_ms,write_ms");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not open the performance log {Path}", LogPath);
        }
    }

    public string LogPath { get; }

    public void RecordFile(string path, string mime, long size, int chunks,
        long hashMs, long parseMs, long chunkMs, long embedMs, long writeMs) =>
        Write(string.Join(',', Quote(path), mime, size, chunks, hashMs, parseMs, chunkMs, embedMs, writeMs));

    public void RecordSummary(int files, long wallMs) =>
        Write(FormattableString.Invariant($"# files={files},wall_ms={wallMs}"));

    private void Write(string line)
    {
        if (_writer is null) return;
        lock (_gate) _writer.WriteLine(line);
    }

    /// <summary>
    /// Wraps the path in double quotes and doubles any quote inside it, so commas in a path stay in
    /// one field; a"b,c becomes "a""b,c".
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    public void Dispose()
    {
        lock (_gate) _writer?.Dispose();
    }
}
