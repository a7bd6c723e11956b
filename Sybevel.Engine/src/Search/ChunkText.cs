namespace Sybevel.Engine.Search;

/// <summary>
/// How chunk text is presented when read back, versus how it was indexed.
///
/// Indexed chunk text may start with a heading block ended by the first blank line. Read as an
/// answer, that block buries the prose, so it is stripped on the way out. The block is
/// recognized by shape: a prefix containing " | ", or a single line starting with an ellipsis
/// that holds no sentence punctuation. If nothing is left after the block, the text is kept whole.
/// </summary>
public static class ChunkText
{
    private const string Separator = "\n\n";
    private const string FtsEllipsis = "…";

    public static string StripHeader(string text)
    {
        // Only the first "\n\n" is considered. Text with no such break, including text using
        // "\r\n\r\n", is returned unchanged.
        var cut = text.IndexOf(Separator, StringComparison.Ordinal);
        if (cut < 0)
            return text;
        if (!LooksLikeHeader(text[..cut]))
            return text;
        var body = text[(cut + Separator.Length)..].Trim();
        // When the header is the whole text, the original is returned rather than an empty answer.
        return body.Length == 0 ? text : body;
    }

    private static bool LooksLikeHeader(string head)
    {
        // An ellipsis header must be one line with no sentence end or inner sentence break.
        // Otherwise it is treated as prose.
        if (head.StartsWith(FtsEllipsis, StringComparison.Ordinal))
            return !head.Contains('\n', StringComparison.Ordinal)
                && !head.TrimEnd().EndsWith('.') && !head.TrimEnd().EndsWith('!')
                && !head.TrimEnd().EndsWith('?')
                && !head.TrimEnd().Contains(". ", StringComparison.Ordinal)
                && !head.TrimEnd().Contains("? ", StringComparison.Ordinal)
                && !head.TrimEnd().Contains("! ", StringComparison.Ordinal);
        return head.Contains(" | ", StringComparison.Ordinal);
    }
}
