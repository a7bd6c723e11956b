using System.IO;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services;
using Sybevel.App.Services.Thumbnails;
using Sybevel.Engine.Search;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The pane at the right edge of the results page. It reads the file it was
/// given — about it, and where the word matched — and owns the copy
/// confirmation's timer. Everything it publishes is raised on the UI thread,
/// because its awaits resume there before any property is set.
/// </summary>
public sealed partial class ResultPaneViewModel : ObservableObject
{
    // How long the image gets to arrive before the file's own first page is
    // drawn in its place, and how long "Path copied" stays there.
    private static readonly TimeSpan ImageGrace = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// The size asked of the preview service for the kind's own image.
    /// </summary>
    private const int ThumbnailPx = 256;

    public const string CopyIdle = "Copy path";
    public const string CopyDone = "Path copied";
    public const string MissingText =
        "This file is no longer there. It may have been moved or deleted.";

    private readonly ISearchService _search;
    private readonly IPreviewService _previews;
    private readonly ILogger _logger;
    /// <summary>
    /// Asked each time the facts are built, so a change to the setting shows the next time they are
    /// rebuilt.
    /// </summary>
    private readonly Func<bool> _aiAllowed;
    private CancellationTokenSource? _cts;
    private int _copyGeneration;

    // True while the file is being shown without a query. Every line in the
    // pane is then still true, and the matching one simply never applies.
    private bool _browsing;

    [ObservableProperty] private ResultRow? _row;

    // The kind's own thumbnail, while there is one.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThumbnail), nameof(HasPage), nameof(HasIcon))]
    private IImage? _thumbnail;

    // A drawn first page, while there is no thumbnail. They are never shown
    // together — HasIcon is what stands in for either.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPage), nameof(HasIcon))]
    private DrawnPage? _page;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanLaunch))]
    private bool _isMissing;

    [ObservableProperty] private string? _notice;

    partial void OnIsMissingChanged(bool value) => Notice = value ? MissingText : null;

    // Until the kind's image and the passages are in hand, the glyph must not
    // come back.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasIcon))]
    private bool _isLoading;

    [ObservableProperty] private IReadOnlyList<PaneFact> _facts = Array.Empty<PaneFact>();
    [ObservableProperty] private string _passageLabel = string.Empty;
    [ObservableProperty] private IReadOnlyList<Passage> _passages = Array.Empty<Passage>();
    [ObservableProperty] private string _copyLabel = CopyIdle;

    public ResultPaneViewModel(
        ISearchService search, IPreviewService previews, ILogger logger, Func<bool> aiAllowed)
    {
        _search = search;
        _previews = previews;
        _logger = logger;
        _aiAllowed = aiAllowed;
    }

    public bool HasThumbnail => Thumbnail is not null;

    // The drawn page, while there is one to draw and the kind's own thumbnail
    // has not turned out to arrive.
    public bool HasPage => Thumbnail is null && Page is not null;

    // A glyph stands in only while there is nothing of the file to draw and
    // nothing is still loading.
    public bool HasIcon => Thumbnail is null && Page is null && !IsLoading;
    public bool CanLaunch => !IsMissing;

    /// <summary>Shows a result, already on screen in the list. The file's page
    /// and where the match landed are read afterwards; the facts the database
    /// already has are in hand before those return.</summary>
    public void Show(ResultRow? row, string? query)
    {
        // The earlier load must stop before its fields are reset. Its next check of the token then
        // returns instead of writing over this row.
        _cts?.Cancel();

        Row = row;
        Thumbnail = null;
        Page = null;
        IsMissing = false;
        Notice = null;
        CopyLabel = CopyIdle;
        Passages = Array.Empty<Passage>();

        if (row is null)
        {
            Facts = Array.Empty<PaneFact>();
            IsLoading = false;
            // With no row there is nothing to wait on, so anything awaiting the pane finishes at
            // once.
            PendingLoad = Task.CompletedTask;
            return;
        }

        var cts = new CancellationTokenSource();
        _cts = cts;

        // A blank or whitespace query counts as browsing. The load then gets no query, and its one
        // passage comes from the hit's own snippet.
        var browsing = _browsing = string.IsNullOrWhiteSpace(query);
        PassageLabel = browsing ? "From the file" : "Where it matched";

        // The database's facts go up at once without dates. The load replaces them once the file
        // has been read.
        Facts = BuildFacts(
            row.Hit, created: null, modified: null,
            browsing, _aiAllowed());
        // Keeps HasIcon false, so the glyph does not flash before the image or passages arrive.
        IsLoading = true;

        PendingLoad = LoadAsync(row, browsing ? null : query, cts);
    }

    // The work Show has scheduled. Completed between runs, where there is
    // nothing to wait on.
    internal Task PendingLoad { get; private set; } = Task.CompletedTask;

    private async Task LoadAsync(ResultRow row, string? query, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        var hit = row.Hit;

        // All four reads start before the first await, so they run side by side rather than one
        // after another.
        var dates = Task.Run(() => ReadDates(hit.FilePath), ct);
        Task<IReadOnlyList<Passage>> passages = query is null
            ? Task.FromResult<IReadOnlyList<Passage>>([BrowsePassage(hit)])
            : LoadPassagesAsync(hit, query, ct);
        var image = Task.Run(() => _previews.GetImageAsync(hit.FilePath, ThumbnailPx, ct), ct);
        var page = Task.Run(() => _previews.GetDrawnAsync(hit, query, ct), ct);

        try
        {
            var when = await dates.ConfigureAwait(true);
            // Show may have run for another row during any await. Each check keeps this older load
            // from writing into the pane.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (when is null)
            {
                IsMissing = true;
            }

            // A file that is gone keeps only the match line. Type and size go with the dates.
            Facts = when is { } w
                ? BuildFacts(hit, w.Created, w.Modified, query is null, _aiAllowed())
                : MatchOnly(hit, query is null, _aiAllowed());

            var found = await passages.ConfigureAwait(true);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            Passages = found;

            // WhenAny does not throw when the delay is cancelled, so the token check below is what
            // stops the load.
            await Task.WhenAny(image, Task.Delay(ImageGrace, ct)).ConfigureAwait(true);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // The image missed the 120 ms grace, so the drawn page goes up meanwhile. If no page
            // could be drawn, loading ends so the glyph can show while the image is still awaited.
            if (!image.IsCompleted)
            {
                var drawn = await page.ConfigureAwait(true);
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                Page = drawn;
                if (drawn is null)
                {
                    IsLoading = false;
                }
            }

            var loaded = await image.ConfigureAwait(true);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // A thumbnail that arrives late still wins: HasPage is false whenever Thumbnail is
            // set.
            if (loaded is not null)
            {
                Thumbnail = loaded;
            }
            else if (Page is null)
            {
                // An image or video that would not decode.
                var drawn = await page.ConfigureAwait(true);
                if (!ct.IsCancellationRequested)
                {
                    Page = drawn;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading the result pane failed");
        }
        finally
        {
            // Only the newest load may end loading. A cancelled one finishing late would otherwise
            // clear the flag of the load that replaced it.
            if (ReferenceEquals(_cts, cts))
            {
                IsLoading = false;
            }
        }
    }

    private async Task<IReadOnlyList<Passage>> LoadPassagesAsync(
        SearchResult hit, string query, CancellationToken ct)
    {
        try
        {
            var chunks = await Task
                .Run(() => _search.GetMatchedChunksForFileAsync(hit.FileId, query, 5, ct), ct)
                .ConfigureAwait(false);
            // No matched chunks, or a failed read below, falls back to the hit's own snippet, so
            // the pane never shows an empty list.
            if (chunks.Count > 0)
            {
                return chunks
                    .Select(c => PassageOf(c.SectionHeading, c.PageNumber, hit.Extension, c.Body))
                    .ToList();
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation ends the whole load rather than putting the fallback
            // passage in place.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading matched passages failed");
        }

        return [BrowsePassage(hit)];
    }

    private static Passage BrowsePassage(SearchResult hit) =>
        PassageOf(hit.SectionHeading, hit.PageNumber, hit.Extension, ChunkText.StripHeader(hit.Snippet));

    private static Passage PassageOf(string? section, int? page, string extension, string text) =>
        new(MatchText.WhereLabel(section, page, extension), MatchText.CleanPassage(text, "\n"));

    private static (DateTime Created, DateTime Modified)? ReadDates(string path)
    {
        var fi = new FileInfo(path);
        // Null when nothing is at the path. The caller takes that to mean the file has gone.
        return fi.Exists ? (fi.CreationTime, fi.LastWriteTime) : null;
    }

    /// <summary>The facts the pane states about its file: what it is, how big it
    /// is, when it was made and last changed, and — searching — what matched it.</summary>
    internal static IReadOnlyList<PaneFact> BuildFacts(
        SearchResult hit, DateTime? created, DateTime? modified, bool browsing, bool aiAllowed)
    {
        // Four fixed facts plus at most one match line.
        var facts = new List<PaneFact>(5)
        {
            new("Type", FileTypes.TypeName(hit.Extension)),
            new("Size", SizeText(hit.SizeBytes)),
            new("Created", created.HasValue ? CompanionLines.Date(created.Value) : string.Empty),
            new("Modified", modified.HasValue ? CompanionLines.Date(modified.Value) : string.Empty),
        };
        facts.AddRange(MatchOnly(hit, browsing, aiAllowed));
        return facts;
    }

    private static List<PaneFact> MatchOnly(SearchResult hit, bool browsing, bool aiAllowed)
    {
        if (!browsing)
        {
            // The same label the details of a hit in the list say, so the two agree.
            var matched = CompanionLines.MatchLabel(hit.MatchedByBm25, hit.MatchedByVector && aiAllowed);
            if (matched is not null)
            {
                return [new PaneFact("Match", matched)];
            }
        }
        return new List<PaneFact>();
    }

    internal static string SizeText(long bytes) =>
        Converters.ByteSizeConverter.Instance.Convert(
            bytes, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string
        ?? string.Empty;

    /// <summary>The button's label becomes "Path copied", and back after a
    /// moment. An older request does not reset a newer one.</summary>
    public async Task ShowCopiedAsync()
    {
        // A second copy at 1 s raises the generation to 2. The first delay ends at 1.5 s, sees 1 ≠
        // 2, and leaves the label until 2.5 s.
        var generation = ++_copyGeneration;
        CopyLabel = CopyDone;
        await Task.Delay(CopiedFor).ConfigureAwait(true);
        if (generation == _copyGeneration)
        {
            CopyLabel = CopyIdle;
        }
    }

    /// <summary>Re-reads the facts alone: the file has gone from where the index
    /// put it, so both dates are gone with it.</summary>
    public void MarkMissing()
    {
        IsMissing = true;
        if (Row is { } row)
        {
            // Same reduction as a missing file found while loading: only the match line survives.
            Facts = MatchOnly(row.Hit, _browsing, _aiAllowed());
        }
    }
}
