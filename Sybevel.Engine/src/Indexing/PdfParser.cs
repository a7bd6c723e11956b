using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// PDF parser via PdfPig: one section per page with its 1-based page number. Pages without text
/// stay as empty sections, because the scanned-page pass finds the pages to read through them.
/// A password-protected file is "encrypted", a damaged one "unreadable".
/// </summary>
public sealed class PdfParser : IFileParser
{
    public bool SupportsMimeType(string mimeType) => mimeType == MimeTypes.Pdf;

    public async Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default)
    {
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        return await ParseAsync(fs, filePath, ct).ConfigureAwait(false);
    }

    public async Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // PdfPig reads by seeking, so the caller's stream is copied into memory first.
        using var buffered = new MemoryStream();
        await input.CopyToAsync(buffered, ct).ConfigureAwait(false);
        try
        {
            return ExtractSections(buffered.ToArray(), ct);
        }
        catch (PdfDocumentEncryptedException)
        {
            return ParseFailures.UnreadableDocument(MimeTypes.Pdf, DocReadFailure.Encrypted);
        }
        catch (Exception ex) when (ParseFailures.IsDamage(ex))
        {
            return ParseFailures.UnreadableDocument(MimeTypes.Pdf);
        }
    }

    private static ParsedDocument ExtractSections(byte[] bytes, CancellationToken ct)
    {
        using var pdf = PdfDocument.Open(bytes);
        var sections = new List<ParsedSection>(pdf.NumberOfPages);
        foreach (var page in pdf.GetPages())
        {
            ct.ThrowIfCancellationRequested();
            sections.Add(new ParsedSection
            {
                SectionIndex = sections.Count,
                Text = ContentOrderTextExtractor.GetText(page).Trim(),
                SentencesAreComplete = true,
                PageNumber = page.Number,
            });
        }
        return new ParsedDocument { MimeType = MimeTypes.Pdf, Sections = sections };
    }
}
