using Avalonia.Media;
using Sybevel.App.Controls;
using Sybevel.App.ViewModels;
using Sybevel.Engine.Search;

namespace Sybevel.App.Services.Thumbnails;

/// <summary>A cell of a drawn sheet; the header row is drawn darker.</summary>
public sealed record SheetCell(bool Head, string Markup);

/// <summary>
/// The page <see cref="PaperPage"/> draws for a result while its real picture is on the way: a
/// ruled document, a sheet or a slide, with the matched phrase marked.
/// </summary>
public sealed record DrawnPage
{
    public required string DisplayName { get; init; }
    public string PassageMarkup { get; init; } = "";
    public IReadOnlyList<SheetCell> Columns { get; init; } = [];
    public bool IsTextDocument { get; init; }
    public bool IsWorkbook { get; init; }
    public bool IsPresentation { get; init; }
}

public interface IPreviewService
{
    /// <summary>The file's own picture: its thumbnail, or a PDF's first page.</summary>
    Task<IImage?> GetImageAsync(string path, int sizePx, CancellationToken ct);

    /// <summary>A page drawn from what the index holds; null for a kind that has no page.</summary>
    Task<DrawnPage?> GetDrawnAsync(SearchResult hit, string? query, CancellationToken ct);
}

public sealed class PreviewService : IPreviewService
{
    private const int SheetColumns = 4;
    private const int SheetRows = 4;

    private static readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".docx", ".doc", ".txt", ".md", ".markdown", ".rtf", ".odt" };
    private static readonly HashSet<string> Workbooks = new(StringComparer.OrdinalIgnoreCase)
        { ".xlsx", ".xls", ".csv", ".ods" };
    private static readonly HashSet<string> Presentations = new(StringComparer.OrdinalIgnoreCase)
        { ".pptx", ".ppt", ".odp" };

    private readonly IThumbnailService _thumbnails;
    private readonly IPdfPageRenderer _pdf;

    public PreviewService(IThumbnailService thumbnails, IPdfPageRenderer pdf)
    {
        _thumbnails = thumbnails;
        _pdf = pdf;
    }

    public async Task<IImage?> GetImageAsync(string path, int sizePx, CancellationToken ct)
    {
        var image = await _thumbnails.GetAsync(path, sizePx, ct).ConfigureAwait(false);
        if (image is null && string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            image = await _pdf.RenderFirstPageAsync(path, sizePx, ct).ConfigureAwait(false);
        return image;
    }

    public Task<DrawnPage?> GetDrawnAsync(SearchResult hit, string? query, CancellationToken ct)
    {
        var extension = Path.GetExtension(hit.FilePath);
        var isDocument = Documents.Contains(extension);
        var isWorkbook = Workbooks.Contains(extension);
        var isPresentation = Presentations.Contains(extension);
        if (!isDocument && !isWorkbook && !isPresentation) return Task.FromResult<DrawnPage?>(null);

        var passage = ChunkText.StripHeader(hit.Snippet);
        return Task.FromResult<DrawnPage?>(new DrawnPage
        {
            DisplayName = MatchText.BareName(hit.FileName),
            PassageMarkup = Mark(passage, query),
            Columns = isWorkbook ? Cells(passage, query) : [],
            IsTextDocument = isDocument,
            IsWorkbook = isWorkbook,
            IsPresentation = isPresentation,
        });
    }

    /// <summary>The engine's own marks where it left them; otherwise the query's words.</summary>
    private static string Mark(string text, string? query)
    {
        var clean = MatchText.CleanPassage(text, " ");
        return clean.Contains(MarkedText.Open, StringComparison.Ordinal) ? clean : MatchText.MarkMatches(clean, query);
    }

    /// <summary>
    /// A sheet's passage is its rows as "| a | b |" lines, a CSV's its own comma-separated lines;
    /// the first rows fill the grid, the first of them as the header.
    /// </summary>
    private static IReadOnlyList<SheetCell> Cells(string passage, string? query)
    {
        var csv = !passage.TrimStart().StartsWith('|');
        var rows = passage.Split('\n', StringSplitOptions.TrimEntries)
            .Where(line => (csv || line.StartsWith('|')) && line.Trim('|', '-', ' ').Length > 0)
            .Take(SheetRows)
            .Select(line => (csv ? line.Split(',') : line.Trim('|').Split('|')).Select(cell => cell.Trim()).Take(SheetColumns).ToList())
            .ToList();
        var cells = new List<SheetCell>();
        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < SheetColumns; c++)
                cells.Add(new SheetCell(r == 0, c < rows[r].Count ? Mark(rows[r][c], query) : ""));
        }
        return cells;
    }
}
