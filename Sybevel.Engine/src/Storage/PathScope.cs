namespace Sybevel.Engine.Storage;

/// <summary>
/// Folder scope filters on the file path. Unlike <see cref="PathPrefix"/>, these enforce a
/// directory boundary on the separator-normalized path: a scope of "C:\foo" must not match
/// "C:\foobar".
/// </summary>
public static class PathScope
{
    /// <summary>Matches the folder itself or any path below it, case-insensitively.</summary>
    public const string SqlFilter =
        "(f.path = @scopeFolder COLLATE NOCASE OR substr(f.path, 1, length(@scopePrefix)) = @scopePrefix COLLATE NOCASE)";

    /// <summary>
    /// Normalize a folder path to canonical form: forward slashes become the platform separator,
    /// and trailing separators are trimmed so "C:\docs" and "C:\docs\" are equivalent.
    /// </summary>
    public static string Normalize(string folder) =>
        folder.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>Bind @scopeFolder (normalized) and @scopePrefix ("normalized" + separator) onto <paramref name="cmd"/>.</summary>
    public static void Bind(Microsoft.Data.Sqlite.SqliteCommand cmd, string folder)
    {
        // Trimming first keeps a trailing separator on the folder from doubling in @scopePrefix.
        var normalized = Normalize(folder);
        cmd.Parameters.AddWithValue("@scopeFolder", normalized);
        // The appended separator makes "C:\docs\" the prefix, so "C:\docs2\a" fails the substr
        // comparison; @scopeFolder matches the folder itself.
        cmd.Parameters.AddWithValue("@scopePrefix", normalized + Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// True if <paramref name="path"/> is <paramref name="folder"/> itself or lies below it
    /// (not merely sharing a name prefix) — "C:\docs" must not match "C:\docs-archive\file.pdf"
    /// or "C:\docs2\file.pdf".
    /// </summary>
    public static bool Contains(string folder, string path)
    {
        var normalized = Normalize(folder);
        // With equal lengths only an exact case-insensitive match can count.
        if (path.Length == normalized.Length)
            return path.Equals(normalized, StringComparison.OrdinalIgnoreCase);
        // The path is compared as given, so it must already use the platform separator; the index
        // is valid because path is longer.
        return path.Length > normalized.Length
               && path[normalized.Length] == Path.DirectorySeparatorChar
               && path.StartsWith(normalized, StringComparison.OrdinalIgnoreCase);
    }
}
