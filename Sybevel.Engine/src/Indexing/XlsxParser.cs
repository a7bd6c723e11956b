using ClosedXML.Excel;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// .xlsx parser via ClosedXML. The input is buffered to a seekable MemoryStream; an unreadable
/// workbook yields no sections and an "error" extra. Each used worksheet becomes one section
/// (Text, SheetName, RowStart, RowEnd) carrying its own 0-based index, rendered as a GFM table
/// with a divider line under the first row. Hidden sheets are recorded via a "hidden" Extras entry.
/// </summary>
public sealed class XlsxParser : IFileParser
{
    /// <summary>
    /// Exact, case-sensitive match against the MimeTypes constant; a resolver must hand back that
    /// constant verbatim.
    /// </summary>
    public bool SupportsMimeType(string mimeType) => mimeType == MimeTypes.Xlsx;

    public async Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default)
    {
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        return await ParseAsync(fs, filePath, ct).ConfigureAwait(false);
    }

    public async Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // ClosedXML needs a seekable stream and the caller's stream may not be one, so the whole
        // file is copied into memory first.
        using var buffered = new MemoryStream();
        await input.CopyToAsync(buffered, ct).ConfigureAwait(false);
        // Rewind after the copy, or the workbook would start reading at the end of the buffer.
        buffered.Position = 0;
        return ExtractSections(buffered, ct);
    }

    private static ParsedDocument ExtractSections(MemoryStream buffered, CancellationToken ct)
    {
        XLWorkbook workbook;
        try
        {
            // Any load failure other than cancellation becomes a result with no sections and an
            // "error" extra, instead of an exception.
            workbook = new XLWorkbook(buffered);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ParseFailures.UnreadableDocument(MimeTypes.Xlsx, ParseFailures.FailureOf(buffered));
        }

        using (workbook)
        {
            var sections = new List<ParsedSection>();
            var sectionIndex = 0;

            foreach (var sheet in workbook.Worksheets)
            {
                ct.ThrowIfCancellationRequested();
                // RangeUsed is null for a sheet with no used cells; such sheets get no section and
                // do not use up a section index.
                var used = sheet.RangeUsed();
                if (used is null)
                    continue;
                var rows = used.RowsUsed().ToList();
                if (rows.Count == 0)
                    continue;
                // RowStart and RowEnd are worksheet row numbers, not positions in rows; with blank
                // rows between them, RowEnd - RowStart + 1 can exceed rows.Count.
                var rowStart = rows[0].RowNumber();
                var rowEnd = rows[^1].RowNumber();
                var hidden = sheet.Visibility != XLWorksheetVisibility.Visible;

                var sb = new System.Text.StringBuilder();
                var firstRow = true;
                var columns = 0;
                foreach (var row in rows)
                {
                    ct.ThrowIfCancellationRequested();
                    var cells = row.Cells().ToList();
                    if (firstRow)
                        columns = cells.Count;
                    sb.Append('|');
                    foreach (var c in cells)
                    {
                        var text = FormatCell(c);
                        // Pipes are escaped so cell text cannot split a column, e.g. "a|b" becomes
                        // "a\|b", and line breaks become spaces so it cannot end the row.
                        sb.Append(' ').Append(text.Replace("|", "\\|", StringComparison.Ordinal).ReplaceLineEndings(" ")).Append(" |");
                    }
                    sb.AppendLine();
                    if (firstRow)
                    {
                        // GFM table header needs a separator line under the first row
                        sb.Append('|');
                        for (var i = 0; i < columns; i++)
                            sb.Append("---|");
                        sb.AppendLine();
                        firstRow = false;
                    }
                }

                sections.Add(new ParsedSection
                {
                    SectionIndex = sectionIndex++,
                    Text = sb.ToString(),
                    SentencesAreComplete = true,
                    SheetName = sheet.Name,
                    RowStart = rowStart,
                    RowEnd = rowEnd,
                    Extras = hidden ? new Dictionary<string, string> { ["hidden"] = "true" } : null,
                });
            }

            if (sections.Count == 0)
            {
                // A readable workbook with no used sheets still yields one empty section at index
                // 0, which keeps it distinct from an unreadable file (zero sections).
                sections.Add(new ParsedSection { SectionIndex = 0, Text = string.Empty, SentencesAreComplete = true });
            }

            return new ParsedDocument
            {
                MimeType = MimeTypes.Xlsx,
                Sections = sections,
            };
        }
    }

    // Dates render as invariant ISO dates (yyyy-MM-dd), errors as their error value, time spans in
    // the constant format; everything else uses the cell's formatted text, falling back to the
    // invariant value text when formatting is not possible.
    private static string FormatCell(IXLCell cell)
    {
        // Blank is tested first so empty cells render as "" and never reach the formatting
        // fallback.
        var v = cell.Value;
        if (v.IsBlank)
            return string.Empty;
        if (v.IsError)
            return v.GetError().ToString();
        if (v.IsDateTime)
            return v.GetDateTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (v.IsTimeSpan)
            return v.GetTimeSpan().ToString(); // c format — culture-invariant by definition
        try
        {
            return cell.GetFormattedString();
        }
        catch (InvalidOperationException)
        {
            // Used only when the cell's own number format cannot be applied.
            return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
