/*
 * Turns a presentation into one section per slide, in the order of the presentation's slide list.
 * The path overload opens the file and hands the stream to the stream overload. That overload
 * buffers the whole input in memory, then ExtractSections reads it. Each slide's text runs are
 * joined with spaces, and any speaker notes follow under a marker line. Exceptions that
 * ParseFailures.IsDamage accepts become an unreadable-document result instead of propagating.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace Sybevel.Engine.Indexing;

/// <summary>Parses PowerPoint (.pptx) files using DocumentFormat.OpenXml.
/// Each slide is a single <see cref="ParsedSection"/>; slide notes and the
/// title shape are included in the section text.</summary>
public sealed class PptxParser : IFileParser
{
    public bool SupportsMimeType(string mimeType)
        => mimeType == MimeTypes.Pptx;

    public async Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default)
    {
        // FileShare.ReadWrite lets the file be read even while another process holds it open for
        // writing.
        await using var fs = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 4096, useAsync: true);

        return await ParseAsync(fs, filePath, ct).ConfigureAwait(false);
    }

    public async Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The copy gives a seekable buffer that both ExtractSections and ParseFailures.FailureOf
        // read; the caller's stream is neither rewound nor disposed here.
        using var ms = new MemoryStream();
        await input.CopyToAsync(ms, ct).ConfigureAwait(false);
        // Rewinds after the copy; without this, Open would start reading at the end of the buffer.
        ms.Position = 0L;

        try
        {
            return ExtractSections(ms, ct);
        }
        catch (Exception ex) when (ParseFailures.IsDamage(ex))
        {
            // Only exceptions that pass IsDamage are converted; any other exception propagates to
            // the caller.
            return ParseFailures.UnreadableDocument(
                MimeTypes.Pptx, ParseFailures.FailureOf(ms));
        }
    }

    private static ParsedDocument ExtractSections(MemoryStream buffered, CancellationToken ct)
    {
        using var doc = PresentationDocument.Open(buffered, isEditable: false);
        var sections = new List<ParsedSection>();
        var sectionIndex = 0;

        var presentationPart = doc.PresentationPart;
        var slideIds = presentationPart?.Presentation?.SlideIdList?.Elements<SlideId>().ToList();

        // Even a presentation with no slides yields one empty section with index 0 and page 1, so
        // callers always get at least one section.
        if (presentationPart == null || slideIds == null || slideIds.Count == 0)
        {
            // No slides — emit a single empty section.
            sections.Add(new ParsedSection
            {
                SectionIndex = 0,
                Text = string.Empty,
                SentencesAreComplete = true,
                PageNumber = 1,
            });
            return new ParsedDocument
            {
                MimeType = MimeTypes.Pptx,
                Sections = sections,
            };
        }

        // slideNum counts every slide id, including skipped ones, so PageNumber stays the slide's
        // position, while sectionIndex advances only for emitted sections. For example, if slide 2
        // lacks a relationship id, slide 3 gets PageNumber 3 and SectionIndex 1.
        var slideNum = 0;
        foreach (var slideId in slideIds)
        {
            ct.ThrowIfCancellationRequested();

            slideNum++;
            var relId = slideId.RelationshipId;
            if (relId == null)
                continue;

            // A relationship that resolves to something other than a slide part is skipped.
            if (presentationPart.GetPartById(relId.Value!) is not SlidePart slidePart)
                continue;

            var slide = slidePart.Slide;
            if (slide == null)
                continue;

            // Hidden slides (p:sld with show="0") are still indexed; their section
            // is flagged with a "hidden" extra.
            var isVisible = slide.Show?.Value ?? true;

            // Extract all slide text (shapes, text boxes, tables).
            var bodyTextSb = new System.Text.StringBuilder();
            // Collects every drawing text run under the slide, across shapes and tables, in
            // document order; a space after each run keeps adjacent runs from fusing.
            foreach (var text in slide.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
            {
                if (!string.IsNullOrEmpty(text.Text))
                    bodyTextSb.Append(text.Text).Append(' ');
            }

            // Extract speaker notes.
            var notesPart = slidePart.NotesSlidePart;
            var notes = notesPart?.NotesSlide;
            if (notes != null)
            {
                var notesTextSb = new System.Text.StringBuilder();
                foreach (var text in notes.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
                {
                    if (!string.IsNullOrEmpty(text.Text))
                        notesTextSb.Append(text.Text).Append(' ');
                }
                // Notes are added only when their trimmed text is non-empty, after a blank line
                // and the marker.
                var notesText = notesTextSb.ToString().Trim();
                if (notesText.Length > 0)
                {
                    bodyTextSb.AppendLine();
                    bodyTextSb.AppendLine();
                    bodyTextSb.AppendLine("[Speaker notes]");
                    bodyTextSb.Append(notesText);
                }
            }

            var extras = new Dictionary<string, string>();
            if (!isVisible) extras["hidden"] = "true";

            sections.Add(new ParsedSection
            {
                SectionIndex = sectionIndex++,
                Text = bodyTextSb.ToString().TrimEnd(),
                SentencesAreComplete = true,
                PageNumber = slideNum,
                Extras = extras.Count == 0 ? null : extras,
            });
        }

        return new ParsedDocument
        {
            MimeType = MimeTypes.Pptx,
            Sections = sections,
        };
    }
}
