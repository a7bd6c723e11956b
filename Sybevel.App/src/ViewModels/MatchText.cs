using System.Text;
using System.Text.RegularExpressions;
using Sybevel.App.Controls;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The words a result shows: names with the searched words marked (in the markup
/// <see cref="MarkedText"/> draws), passages cleaned for one line or a few, and the label that
/// says where in a file a passage stands.
/// </summary>
public static partial class MatchText
{
    // The marks the engine's snippets carry around matched words.
    private const string SnippetOpen = "<b>";
    private const string SnippetClose = "</b>";

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Space();

    /// <summary>
    /// Marks every place a word of the query starts a word in <paramref name="text"/>, ignoring
    /// case. With no query words the text comes back untouched.
    /// </summary>
    public static string MarkMatches(string text, string? query)
    {
        if (string.IsNullOrWhiteSpace(query) || text.Length == 0) return text;

        var words = Word().Matches(query).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var marked = new bool[text.Length];
        foreach (var word in words)
        {
            for (var at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = text.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                // Only where a word starts: "port" marks "Port plan", not "report".
                if (at > 0 && char.IsLetterOrDigit(text[at - 1])) continue;
                Array.Fill(marked, true, at, word.Length);
            }
        }

        var sb = new StringBuilder(text.Length + 8);
        for (var i = 0; i < text.Length; i++)
        {
            if (marked[i] && (i == 0 || !marked[i - 1])) sb.Append(MarkedText.Open);
            sb.Append(text[i]);
            if (marked[i] && (i == text.Length - 1 || !marked[i + 1])) sb.Append(MarkedText.Close);
        }
        return sb.ToString();
    }

    /// <summary>The file name without its extension; a name that is only an extension stays whole.</summary>
    public static string BareName(string fileName)
    {
        var bare = Path.GetFileNameWithoutExtension(fileName);
        return bare.Length > 0 ? bare : fileName;
    }

    /// <summary>
    /// A passage ready to show: the engine's marks turned into <see cref="MarkedText"/> marks,
    /// runs of spaces made one, blank lines dropped, and the lines joined with
    /// <paramref name="lineBreak"/> (" · " for one line, "\n" to keep them).
    /// </summary>
    public static string CleanPassage(string text, string lineBreak)
    {
        var marked = text.Replace(SnippetOpen, MarkedText.Open, StringComparison.Ordinal)
            .Replace(SnippetClose, MarkedText.Close, StringComparison.Ordinal);
        var lines = marked.Split('\n')
            .Select(line => Space().Replace(line, " ").Trim())
            .Where(line => line.Length > 0);
        return string.Join(lineBreak, lines);
    }

    /// <summary>
    /// Where in the file a passage stands: "Slide 4" in a deck, "Page 3" elsewhere, then its
    /// section, "Page 3, Terms". Empty when neither is known.
    /// </summary>
    public static string WhereLabel(string? section, int? page, string extension)
    {
        var parts = new List<string>(2);
        if (page is { } p)
        {
            var unit = string.Equals(extension, ".pptx", StringComparison.OrdinalIgnoreCase) ? "Slide " : "Page ";
            parts.Add(unit + p.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrWhiteSpace(section)) parts.Add(Space().Replace(section, " ").Trim());
        return string.Join(", ", parts);
    }

    /// <summary>The path with an invisible break after each separator, so it wraps between
    /// folders instead of in the middle of a name.</summary>
    public static string BreakablePath(string path) =>
        path.Replace("\\", "\\\u200B", StringComparison.Ordinal)
            .Replace("/", "/\u200B", StringComparison.Ordinal);
}
