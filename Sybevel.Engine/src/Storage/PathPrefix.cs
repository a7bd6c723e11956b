namespace Sybevel.Engine.Storage;

/// <summary>
/// Half-open range filter for path prefixes. <c>path &gt;= lo</c> paired with
/// <c>path &lt; hi</c> matches every path that starts with the prefix. Unlike
/// <see cref="PathScope"/>, this filter does not enforce a directory boundary, so callers
/// that need one must pass a prefix ending in a separator or post-filter the results.
/// </summary>
public static class PathPrefix
{
    public const string SqlFilter = "(path >= @prefixLow AND path < @prefixHigh)";

    /// <summary>Bind a @prefixLow/@prefixHigh pair onto <paramref name="cmd"/> derived from <paramref name="prefix"/>.</summary>
    public static void Bind(Microsoft.Data.Sqlite.SqliteCommand cmd, string prefix)
    {
        // An empty prefix has no last char for UpperBound to bump, so it is rejected before any
        // parameter is added.
        ArgumentException.ThrowIfNullOrEmpty(prefix);
        cmd.Parameters.AddWithValue("@prefixLow", prefix);
        // For "C:\docs" the high bound is "C:\doct", so "C:\docs2" also falls inside the range.
        cmd.Parameters.AddWithValue("@prefixHigh", UpperBound(prefix));
    }

    /// <summary>
    /// Exclusive upper bound for a half-open prefix range: the prefix with its last char + 1.
    /// </summary>
    public static string UpperBound(string prefix) =>
        prefix[..^1] + (char)(prefix[^1] + 1);
}
