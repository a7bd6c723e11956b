using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Extracts text from OOXML Word documents using the OOXML SDK. Section-per-
/// page scheme: pages are split at the last-rendered page-break markers. Extracts
/// body paragraphs in document order, pulling in footnote contents.
/// </summary>
public sealed class DocxParser : IFileParser
{
    public bool SupportsMimeType(string mimeType) =>
        mimeType == MimeTypes.Docx;

    public async Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default)
    {
        // ReadWrite sharing lets the open succeed while another process still holds the file open
        // for writing.
        await using var fs = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        return await ParseAsync(fs, filePath, ct).ConfigureAwait(false);
    }

    public async Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // OpenXmlPackage wraps its own ZipArchive over a non-seekable stream and
        // can fail with "extra data" — buffer to a seekable MemoryStream first.
        using var buffered = new MemoryStream();
        await input.CopyToAsync(buffered, ct).ConfigureAwait(false);
        // Rewind after the copy, or the package would be read starting from the end of the buffer.
        buffered.Position = 0;
        try
        {
            // Only exceptions that ParseFailures.IsDamage accepts become an unreadable-document
            // result. Any other exception propagates to the caller.
            return ExtractSections(buffered, ct);
        }
        catch (Exception ex) when (ParseFailures.IsDamage(ex))
        {
            return ParseFailures.UnreadableDocument(
                MimeTypes.Docx, ParseFailures.FailureOf(buffered));
        }
    }

    private static ParsedDocument ExtractSections(MemoryStream buffered, CancellationToken ct)
    {
        // Passing false opens the package read-only, so nothing is written back to the buffer.
        using var wordDocument = WordprocessingDocument.Open(buffered, false);
        var mainPart = wordDocument.MainDocumentPart
            ?? throw new InvalidDataException("DOCX has no main document part");

        var body = mainPart.Document?.Body
            ?? throw new InvalidDataException("DOCX has no body");

        var sections = new List<ParsedSection>();
        var sectionIndex = 0;
        var pageNumber = 1;
        string? currentHeading = null;
        int? currentHeadingLevel = null;

        var sb = new System.Text.StringBuilder();

        // An empty buffer adds no section. Pages without text therefore leave gaps in PageNumber,
        // while SectionIndex stays contiguous. The heading stored is the last one seen before the
        // flush, so a page with several headings records only the latest.
        void FlushPage()
        {
            if (sb.Length == 0)
                return;
            sections.Add(new ParsedSection
            {
                SectionIndex = sectionIndex++,
                Text = sb.ToString().TrimEnd(),
                SentencesAreComplete = true,
                PageNumber = pageNumber,
                Heading = currentHeading,
                HeadingLevel = currentHeadingLevel,
            });
            sb.Clear();
        }

        foreach (var paragraph in body.Descendants<Paragraph>())
        {
            ct.ThrowIfCancellationRequested();

            // ── Page boundaries ───────────────────────────────────
            if (paragraph.Descendants<LastRenderedPageBreak>().Any())
            {
                // Flush before incrementing, so the earlier text keeps the old page number. The
                // whole paragraph holding the marker counts toward the new page, even if the break
                // falls inside it.
                FlushPage();
                pageNumber++;
            }

            // ── Heading detection ─────────────────────────────────
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            // Accepts style IDs Heading1 to Heading9 in any case. "Heading2" gives level 2.
            // "Heading" alone fails the parse, and "Heading10" fails the range check.
            if (styleId is not null
                && styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(styleId.AsSpan("Heading".Length), out var lvl)
                && lvl is >= 1 and <= 9)
            {
                currentHeadingLevel = lvl;
                // The heading text is also appended to the page body below, so it stays searchable
                // as ordinary text.
                currentHeading = ParagraphAcceptedText(paragraph);
            }

            var text = ParagraphAcceptedText(paragraph);
            // Empty paragraphs add no blank line to the page.
            if (!string.IsNullOrEmpty(text))
                sb.AppendLine(text);
        }

        // Emits the text after the last page marker.
        FlushPage();

        // Footnote bodies: same text extraction as a paragraph, each footnote
        // added as its own section after the body.
        var footnotes = mainPart.FootnotesPart?.Footnotes;
        if (footnotes is not null)
        {
            foreach (var footnote in footnotes.Elements<Footnote>())
            {
                // Footnote sections carry no page number or heading. A footnote whose paragraphs
                // are all blank adds no section.
                var noteText = string.Join("\n", footnote.Descendants<Paragraph>()
                    .Select(ParagraphAcceptedText)
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                if (!string.IsNullOrWhiteSpace(noteText))
                {
                    sections.Add(new ParsedSection
                    {
                        SectionIndex = sectionIndex++,
                        Text = noteText,
                        SentencesAreComplete = true,
                        Extras = new() { ["kind"] = "footnote" },
                    });
                }
            }
        }

        if (sections.Count == 0)
        {
            // Guarantees at least one section, even for a document with no text. Index 0 is used
            // because the list is empty here.
            sections.Add(new ParsedSection
            {
                SectionIndex = 0,
                Text = string.Empty,
                SentencesAreComplete = true,
                PageNumber = 1,
            });
        }

        return new ParsedDocument
        {
            MimeType  = MimeTypes.Docx,
            Sections  = sections,
        };
    }

    /// <summary>
    /// Text of a paragraph as it will be read in the accepted-changes view:
    /// deleted runs (tracked deletions) are excluded, so a searchable word that a
    /// pending tracked deletion removes never matches; inserted text and plain
    /// text count. Shared by the body and footnote passes.
    /// </summary>
    private static string ParagraphAcceptedText(Paragraph p)
    {
        // Walk Run elements, but exclude any inside a tracked-deletion wrapper.
        // This only changes the token set for documents that contain revisions.
        var sb = new System.Text.StringBuilder();
        foreach (var run in p.Descendants<Run>())
        {
            // Runs under a tracked deletion are skipped. Inserted and unchanged runs are kept.
            if (run.Ancestors<DeletedRun>().Any())
                continue;
            foreach (var t in run.Descendants<Text>())
                sb.Append(t.Text);
        }
        return sb.ToString();
    }
}
