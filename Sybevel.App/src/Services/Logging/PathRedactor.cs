using System.Collections.Frozen;
using System.IO;
using System.Text.RegularExpressions;
using Sybevel.Engine;

namespace Sybevel.App.Services.Logging;

/// <summary>
/// Keeps document paths, folder paths and user-profile names out of the log a user may
/// email to support. Two layers: <see cref="PathRedactingEnricher"/> scrubs structured
/// properties before anything serialises them, and <see cref="PathRedactingFormatter"/>
/// scrubs the rendered text before it reaches the file writer.
/// </summary>
public static partial class PathRedactor
{
    internal static readonly FrozenSet<string> KnownExtensions = new[]
    {
        ".pdf", ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".txt", ".md", ".markdown", ".csv",
        ".json", ".xml", ".html", ".htm", ".rtf", ".odt", ".ods", ".odp", ".png", ".jpg", ".jpeg", ".gif",
        ".bmp", ".tif", ".tiff", ".zip", ".7z", ".rar", ".exe", ".dll", ".msi", ".log", ".db", ".onnx", ".ttf",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>True for a shipped build, i.e. whenever <see cref="BuildFlavor.IsDeveloperBuild"/> is false.</summary>
    public static bool Enabled { get; } = !BuildFlavor.IsDeveloperBuild;

    /// <summary>Redact only when this build ships redacted — a no-op in a developer build.</summary>
    public static string ForThisBuild(string? text)
        => Enabled ? Redact(text) : text ?? string.Empty;

    /// <summary>Replace document paths in free text with a bare "&lt;file&gt;&lt;.ext&gt;" or "&lt;folder&gt;" marker, so no folder name, file name or profile name survives.</summary>
    public static string Redact(string? text)
    {
        // Null and empty both give an empty string, never null.
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // The app's own folders are marked first. Once marked they no longer start with a drive
        // letter, so the path patterns leave those readable markers alone.
        var result = MarkOwnFolders(text);
        result = QuotedPath().Replace(result, m => m.Groups["q"].Value + Describe(m.Groups["p"].Value) + m.Groups["q"].Value);
        return BarePath().Replace(result, m => Describe(m.Value));
    }

    internal static string Describe(string path)
    {
        // Trailing separators, spaces and dots are trimmed first, so "C:\Data\" has no extension
        // and reads as "<folder>".
        var ext = Path.GetExtension(path.TrimEnd('\\', '/', ' ', '.'));
        return ext.Length <= 1 ? "<folder>"
            : KnownExtensions.Contains(ext) ? "<file>" + ext.ToLowerInvariant()
            : "<file>";
    }

    /// <summary>
    /// For a property value the whole string becomes one marker. It is not scanned as free text.
    /// </summary>
    internal static string RedactValue(string path)
    {
        var marked = MarkOwnFolders(path);
        return !LooksLikePath(marked) ? marked : Describe(marked);
    }

    /// <summary>
    /// Only a drive start such as "C:\" or "C:/", or a UNC "\\" start, counts. The length check
    /// rejects a bare "\\".
    /// </summary>
    internal static bool LooksLikePath(string value)
        => value.Length > 2 && (DriveStart().IsMatch(value) || value.StartsWith(@"\\", StringComparison.Ordinal));

    private static string MarkOwnFolders(string text)
    {
        // The profile folder becomes a fixed marker, so the profile name never appears.
        text = ReplacePrefix(text, AppPaths.Root, "%LOCALAPPDATA%\\Sybevel");
        return ReplacePrefix(text, AppContext.BaseDirectory, "<sybevel app>");
    }

    // OrdinalIgnoreCase matches a lower-cased profile path in a log message.
    private static string ReplacePrefix(string text, string folder, string marker)
    {
        // Trimming lets "C:\App\" also match "C:\App". A root shorter than three characters, such
        // as "C:" from "C:\", would match every path on the drive, so it is skipped.
        var root = folder.TrimEnd('\\', '/');
        return root.Length >= 3 ? text.Replace(root, marker, StringComparison.OrdinalIgnoreCase) : text;
    }

    [GeneratedRegex(@"^[A-Za-z]:[\\/]")]
    private static partial Regex DriveStart();

    // A quoted path replaces through the quote pair, so a space inside the path cannot stop the
    // match or bleed text from later in the line into the file. Checked first because the bare
    // pattern would grab the opening quote into the path.
    [GeneratedRegex(@"(?<q>['""])(?<p>(?:[A-Za-z]:[\\/]|\\\\)[^""\r\n]*)\k<q>(?![A-Za-z])")]
    private static partial Regex QuotedPath();

    /// <summary>
    /// The lookbehind stops a drive match inside a word. A UNC path needs a server segment. The
    /// match runs to the end of the line, or to a quote, angle bracket or pipe, so text after a
    /// bare path on that line is masked with it.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])(?:[A-Za-z]:[\\/]|\\\\[^\\\s'""]+\\)[^\r\n""<>|]*")]
    private static partial Regex BarePath();
}
