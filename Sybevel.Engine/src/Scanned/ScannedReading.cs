using Sybevel.Engine.Indexing;

namespace Sybevel.Engine.Scanned;

/// <summary>What <see cref="ScannedPages.Fill" /> produced for one file.</summary>
/// <param name="Document">The document as it should be indexed.</param>
/// <param name="NeedsReading">True when a page has no reading yet. Index it anyway; the
/// reader comes back and re-indexes when there is one.</param>
/// <param name="MissingPages">The 1-based pages without a reading: only the sparse ones of
/// a scanned PDF, empty for a picture.</param>
public sealed record ScanFill(
    ParsedDocument Document,
    bool NeedsReading,
    IReadOnlyList<int> MissingPages);

/// <summary>The saved pages of a document, or its text to be.</summary>
/// <remarks>
/// A picture's readings are keyed by page number from one, with <see cref="AllPagesRead" />
/// saying that the picture has been read; the page numbers are only kept when there is
/// more than one page. A PDF's sparse pages are keyed by their own page number.
/// </remarks>
public static class ScannedPages {
    /// <summary>A scanned page holds no text, or a letter of it, where a written one runs to lines of it.</summary>
    public const int MinTextChars = 40;

    /// <summary>The key under which a picture's reading says it has been read.</summary>
    public const int AllPagesRead = 0;

    /// <summary>
    /// Ordinal and case-sensitive, so a MIME type is only a picture when it starts with lower-case
    /// "image/".
    /// </summary>
    public static bool IsPicture(string mimeType) =>
        mimeType.StartsWith("image/", StringComparison.Ordinal);

    /// <summary>Too little letter for a page to have been written on.</summary>
    public static bool IsSparse(string text)
    {
        var letters = 0;
        foreach (var ch in text)
        {
            // Only non-whitespace counts, and the loop stops at the 40th. For example, 39 letters
            // spread over any number of spaces are still sparse.
            if (!char.IsWhiteSpace(ch) && ++letters >= MinTextChars) return false;
        }
        // Empty text is sparse as well.
        return true;
    }

    /// <summary>
    /// Whether <see cref="Fill" /> could want this document's pages, without reading it.
    /// </summary>
    public static bool MayHaveScannedPages(ParsedDocument doc) =>
        IsPicture(doc.MimeType)
        || doc.MimeType == MimeTypes.Pdf
            && doc.Sections.Any(s => IsSparse(s.Text));

    /// <summary>
    /// What <paramref name="doc" /> should be indexed as, given readings saved in it.
    /// </summary>
    /// <param name="saved">Pages already read, by page number; for a picture
    /// <see cref="AllPagesRead" /> says it has been read. Empty answers for no reading.</param>
    public static ScanFill Fill(ParsedDocument doc, IReadOnlyDictionary<int, string> saved)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(saved);

        // Anything that is not a picture goes the PDF way. Sections without a page number pass
        // through it unchanged.
        return IsPicture(doc.MimeType) ? FillPicture(doc, saved) : FillPdf(doc, saved);
    }

    static ScanFill FillPicture(ParsedDocument doc, IReadOnlyDictionary<int, string> saved)
    {
        // Without the AllPagesRead key the picture is unread, so the document is indexed as it
        // came.
        if (!saved.ContainsKey(AllPagesRead))
            return new ScanFill(doc, true, Array.Empty<int>());

        // The page numbers only mean something when there is more than one of them;
        // "page 1" of a one page picture would be a citation, not a help.
        var multiPage = saved.Keys.Count(k => k != AllPagesRead) > 1;
        // Blank readings are dropped, and the sections are numbered again from 0. With saved
        // {0:"", 1:"a", 2:" ", 3:"b"} the result is "a" at index 0 on page 1 and "b" at index 1 on
        // page 3.
        var sections = saved
            .Where(p => p.Key != AllPagesRead && p.Value.Trim().Length > 0)
            .OrderBy(p => p.Key)
            .Select((p, i) => new ParsedSection
            {
                SectionIndex = i,
                Text = p.Value,
                SentencesAreComplete = false,
                PageNumber = multiPage ? p.Key : null,
            })
            .ToList();

        // Once read, the picture's own sections are replaced in full, even by an empty list.
        return new ScanFill(doc with { Sections = sections }, false, Array.Empty<int>());
    }

    static ScanFill FillPdf(ParsedDocument doc, IReadOnlyDictionary<int, string> saved)
    {
        var missing = new List<int>();
        var sections = new List<ParsedSection>(doc.Sections.Count);

        foreach (var section in doc.Sections)
        {
            if (section.PageNumber is not { } page || !IsSparse(section.Text))
            {
                sections.Add(section);
                continue;
            }

            // A page saved with empty text counts as read. It is not missing, but it keeps its
            // embedded text below.
            if (!saved.TryGetValue(page, out var text)) missing.Add(page);

            // The embedded text stays where the page has no reading of its own: for a
            // page with nothing else it is all there is.
            sections.Add(text is { Length: > 0 } t && t.Trim().Length > 0
                ? section with { Text = t }
                : section);
        }

        return new ScanFill(doc with { Sections = sections }, missing.Count > 0, missing);
    }
}
