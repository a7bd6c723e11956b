using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Search;
using Sybevel.App.Controls;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.App.Services.Thumbnails;

namespace Sybevel.App.ViewModels;

// The model behind the search box: what the user types, what shows under
// it, and which row the pane is about.
//
// The screen sits at rest until there is something to show.
public sealed partial class SearchViewModel : ObservableObject
{
    // How many of the closest files answer a search. There is no paging
    // and there is no offset: the engine ranks what matched and the top of
    // that list is the answer.
    private const int TopK = 20;
    // How many of the newest files a browsed folder shows.
    private const int BrowseLimit = 50;

    internal static readonly TimeSpan DefaultDebounce =
        TimeSpan.FromMilliseconds(200);

    // How long the face looks before an answer shows.
    internal static readonly TimeSpan DefaultLookHold =
        TimeSpan.FromMilliseconds(500);

    // How long the Done line stays before the rest line moves on.
    internal static readonly TimeSpan DefaultDoneHold =
        TimeSpan.FromSeconds(2.8);

    private readonly ISearchService _search;
    private readonly SearchScopeService _scope;
    private readonly FolderTreeService? _folders;
    private readonly Func<string, bool> _open;
    private readonly Action<string> _reveal;
    private readonly Func<string, Task> _copy;
    private readonly ILogger<SearchViewModel> _logger;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _lookHold;
    private readonly TimeSpan _doneHold;
    private readonly string? _examplesPath;
    private readonly AppStateService? _state;
    private readonly Func<bool> _aiAllowed;
    private readonly FirstRunSpeech _firstRun = new();
    private readonly ResultsHint _hint = new();
    private readonly SearchRuns _runs = new();

    // Settled when the remembered hint flag has been read. With no store
    // wired there is nothing to read, so it is settled already.
    internal Task HintLoaded { get; } = Task.CompletedTask;

    // The line under the box, as last set and decorated by the hint.
    private string _replyLine = string.Empty;

    internal SearchViewModel(ISearchService search,
        SearchScopeService scope,
        FolderTreeService? folders,
        IPreviewService previews,
        Func<string, bool> open,
        Action<string> reveal,
        Func<string, Task> copy,
        ILogger<SearchViewModel> logger,
        TimeSpan debounce,
        TimeSpan lookHold,
        TimeSpan doneHold,
        Func<bool> aiAllowed,
        string? examplesPath = null,
        AppStateService? state = null)
    {
        _search = search;
        _examplesPath = examplesPath;
        _state = state;
        _scope = scope;
        _folders = folders;
        _open = open;
        _reveal = reveal;
        _copy = copy;
        _logger = logger;
        _debounce = debounce;
        _lookHold = lookHold;
        _doneHold = doneHold;
        _aiAllowed = aiAllowed;
        Pane = new ResultPaneViewModel(search, previews, logger, aiAllowed);

        // Each Add fires this, so showing 20 rows announces the list shape 21 times, counting the
        // Clear.
        Results.CollectionChanged += (_, _) => NotifyListShape();

        // A change of scope re-runs the search in the new folder.
        _scope.Changed += (_, _) => OnScopeChanged();

        if (_folders is not null)
        {
            _folders.Changed += (_, _) =>
                UpdateFolders(_folders.Roots);
            // Changed only reports later edits, so the roots already loaded are applied once here.
            UpdateFolders(_folders.Roots);
        }

        // The hint arms in the background: the flag is remembered per
        // profile and read once.
        if (state is not null)
            HintLoaded = ArmHintAsync(state);
    }

    public ObservableCollection<ResultRow> Results { get; } = [];

    public ResultPaneViewModel Pane { get; }

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private ResultRow? _selectedRow;

    // True only while a query is in flight after the debounce.
    [ObservableProperty]
    private bool _isSearching;

    // True while the results region is lifted: a typed query, or a view
    // scoped to a folder with the box empty.
    [ObservableProperty]
    private bool _isLifted;

    // True while a picked folder is browsed with the box empty. Gates the
    // caption over the list.
    [ObservableProperty]
    private bool _isBrowsing;

    [ObservableProperty]
    private FaceMood _mood;

    // Files outside the scoped folder that also match. Read after the
    // search lands, so the result never waits on the count.
    [ObservableProperty]
    private int _moreInAllFolders;

    // While set, the rest line and the reply give way to a calming line.
    [ObservableProperty]
    private bool _isAngry;

    [ObservableProperty]
    private string? _scopeName;

    [ObservableProperty]
    private string? _scopePath;

    [ObservableProperty]
    private string? _scopeCount;

    [ObservableProperty]
    private string? _scopeFreshness;

    [ObservableProperty]
    private bool _scopeIsBusy;

    [ObservableProperty]
    private string _placeholder = CompanionLines.Placeholder(null, true);

    // The single serial lane a search runs in. Tests await this rather than
    // sleeping, so a completed search is an observable event.
    internal Task PendingSearch { get; private set; } = Task.CompletedTask;

    // The line the companion shows at rest, as the first run moves it on.
    public string RestLine =>
        IsAngry ? CompanionLines.Angry : _firstRun.Line;

    public event EventHandler? QueryReplaced;

    public string Reply =>
        // While angry and lifted, the calming line replaces the reply.
        IsAngry && IsLifted ? CompanionLines.Angry : _replyLine;

    public bool HasReply => Reply.Length > 0;

    public bool IsScoped => _scope.IsScoped;

    public bool HasResults => Results.Count > 0;

    public bool HasPane => SelectedRow is not null;
    /// <summary>
    /// The outside count is shown only beside a list it can sit under.
    /// </summary>
    public bool HasMore => MoreInAllFolders > 0 && HasResults;

    public string MoreText => $"{MoreInAllFolders} more in all folders";
    public bool ShowRecentLabel => IsBrowsing && HasResults;
    /// <summary>
    /// The offer to search all folders shows only once a scoped query has settled with nothing
    /// found. It does not show while browsing or searching.
    /// </summary>
    public bool ShowWiden => IsScoped
        && !IsBrowsing
        && !IsSearching
        && !HasResults
        && !string.IsNullOrWhiteSpace(Query);

    public bool ShowHeaderCrumb => !ShowWiden;
    public string ResultsName => ResultCountText(Results.Count);

    /// <summary>
    /// Zero and one get their own wording; every other count uses the plural.
    /// </summary>
    internal static string ResultCountText(int count) => count switch
    {
        0 => "No results",
        1 => "1 result",
        _ => $"{count} results",
    };

    partial void OnQueryChanged(string value)
    {
        // Every change runs a debounced search, including one set in code by ReplaceQuery, Escape
        // or Clear. PendingSearch always ends up as the latest run.
        PendingSearch = RunAsync(debounce: true);
    }

    partial void OnSelectedRowChanged(ResultRow? value)
    {
        OnPropertyChanged(nameof(HasPane));
        // A browsed row carries no query, so the pane marks nothing in it.
        Pane.Show(value, IsBrowsing ? null : Query);
    }

    partial void OnIsSearchingChanged(bool value)
    {
        NotifyListShape();
    }

    partial void OnIsLiftedChanged(bool value)
    {
        NotifyReply();
    }

    partial void OnIsBrowsingChanged(bool value)
    {
        NotifyListShape();
    }

    partial void OnMoreInAllFoldersChanged(int value)
    {
        OnPropertyChanged(nameof(HasMore));
        OnPropertyChanged(nameof(MoreText));
    }

    partial void OnIsAngryChanged(bool value)
    {
        OnPropertyChanged(nameof(RestLine));
        NotifyReply();
    }

    // Collection changes tell the row list about emptiness, but the
    // derived properties have no setters firing on their own. Announce
    // them whenever the list changes shape.
    private void NotifyListShape()
    {
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(HasMore));
        OnPropertyChanged(nameof(ShowRecentLabel));
        OnPropertyChanged(nameof(ShowWiden));
        OnPropertyChanged(nameof(ShowHeaderCrumb));
        OnPropertyChanged(nameof(ResultsName));
    }

    // Replaces the line under the box, letting the hint decorate it; the
    // hint is remembered as shown once it has been used.
    private void SetReply(string line, bool hasResults = false)
    {
        // The remember call runs without being awaited. Its own catch keeps a store failure from
        // reaching the reply.
        var decorated = _hint.Decorate(line, hasResults, out var justShown);
        if (justShown) // remembered per profile
            _ = RememberHintShownAsync();
        _replyLine = decorated;
        NotifyReply();
    }

    private async Task ArmHintAsync(AppStateService state)
    {
        try
        {
            // A missing or false flag arms the hint. A failed read leaves it unarmed, so the hint
            // stays hidden rather than risk showing twice.
            if (!await state.GetBoolSettingAsync("results_hint_shown", false))
                _hint.Arm();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read whether the results hint was shown");
        }
    }

    private async Task RememberHintShownAsync()
    {
        try
        {
            // This is reached only after Decorate reports an armed hint. In this class only
            // ArmHintAsync arms it, and that runs only when a store was given.
            await _state!.SetBoolSettingAsync("results_hint_shown", true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remember that the results hint was shown");
        }
    }

    private void NotifyReply()
    {
        OnPropertyChanged(nameof(Reply));
        OnPropertyChanged(nameof(HasReply));
    }

    private void OnScopeChanged()
    {
        OnPropertyChanged(nameof(IsScoped));
        UpdateScopeFacts();

        // Re-run through the same lane so a change of scope never races
        // a keystroke already in flight.
        PendingSearch = RunAsync(debounce: false);
    }

    // Refreshes the scope facts and moves the first-run line on as the
    // folders are read.
    internal void UpdateFolders(IReadOnlyList<FolderNode> roots)
    {
        UpdateScopeFacts();
        // Update answers false when the line did not move, so renderers are told only of real
        // changes.
        if (!_firstRun.Update(CompanionLines.ReadingLine(roots, _examplesPath))) return;

        // Tell the renderers the rest line changed. Once Done shows, it
        // expires after _doneHold.
        OnPropertyChanged(nameof(RestLine));
        if (_firstRun.Phase == FirstRunPhase.Done) _ = ExpireDoneAsync();
    }

    private async Task ExpireDoneAsync()
    {
        // This resumes on the captured context, so the change notice is raised where the bindings
        // listen.
        await Task.Delay(_doneHold).ConfigureAwait(true);
        // Expire answers false when the line has already moved past Done, so nothing is announced
        // twice.
        if (_firstRun.Expire()) OnPropertyChanged(nameof(RestLine));
    }

    private void UpdateScopeFacts()
    {
        Placeholder = CompanionLines.Placeholder(
            _scope.ScopeLabel, _aiAllowed());
        ScopeName = _scope.ScopeLabel;
        ScopePath = _scope.ScopePath;

        var picked = _folders?.Find(_scope.ScopePath);
        // When RootOf finds nothing, the picked node stands in as its own root.
        var root = _folders?.RootOf(_scope.ScopePath) ?? picked;
        ScopeCount = picked is null
            ? null
            : CompanionLines.FileCount(picked.FileCount);
        ScopeFreshness = root is null
            ? null
            : CompanionLines.Freshness(root, DateTimeOffset.Now);
        ScopeIsBusy = root is not null && CompanionLines.IsBusy(root);
    }

    // One search in flight, and a keystroke bumps the generation. A slower,
    // older search that finishes late is dropped by those two guards and
    // never overwrites a newer answer already on the screen.
    private async Task RunAsync(bool debounce)
    {
        var run = _runs.Start();

        try
        {
            await RunCoreAsync(debounce, run).ConfigureAwait(true);
        }
        finally
        {
            _runs.Finish(run);
        }
    }

    private async Task RunCoreAsync(bool debounce, CancellationTokenSource run)
    {
        // The inputs are read once, before any await, so a later keystroke or scope change cannot
        // mix into this run.
        var query = Query;
        var scope = _scope.ScopePath;
        var scopeLabel = _scope.ScopeLabel;
        var ct = run.Token;

        IsLifted = !string.IsNullOrWhiteSpace(query) || scope is not null;

        if (!IsLifted)
        {
            ResetToRest();
            return;
        }

        // Never bleed an earlier view's count onto this one.
        MoreInAllFolders = 0;

        if (string.IsNullOrWhiteSpace(query))
        {
            // An empty box inside a folder is browsing: the list is how the
            // folder looks, newest first.
            await BrowseAsync(scope!, scopeLabel, ct).ConfigureAwait(true);
            return;
        }

        IsSearching = true;
        Mood = FaceMood.Look;

        // The beat starts with typing, not when the search resolves, so a
        // short query shows its answer only once the companion has had at
        // least _lookHold to look first.
        var lookStart = System.Diagnostics.Stopwatch.GetTimestamp();

        // This starts as a finished zero, so the awaits below always have a task, even with no
        // scope or when the debounce is cancelled before the count starts.
        var outside = Task.FromResult(0);

        try
        {
            // Both the flag and the length gate the pause. A zero debounce runs at once, and a
            // scope change never waits. A newer keystroke during the pause cancels it, and the
            // catch below takes the OperationCanceledException.
            if (debounce && _debounce > TimeSpan.Zero)
                await Task.Delay(_debounce, ct).ConfigureAwait(true);

            // The count starts before the main search so the two run side by side rather than one
            // after the other.
            if (scope is not null)
                outside = CountMoreAsync(query, scope, ct);

            // Off the UI thread.
            var hits = await Task.Run(
                () => _search.SearchAsync(query, TopK, scope, ct), ct)
                .ConfigureAwait(true);

            // A search that lost its race is discarded entirely — its
            // results and the reply that would have been written for it.
            if (ct.IsCancellationRequested) return;

            // This is cleared before ShowRows for the same reason: the pane's first Show must get
            // this query, not the null a browse would pass.
            IsBrowsing = false;
            ShowRows(hits, query);

            // `is true` turns a missing folder service into not busy.
            var folderBusy = _folders?.Roots.Any(CompanionLines.IsBusy) is true;
            SetReply(
                hits.Count > 0
                ? CompanionLines.Found(hits.Count, scopeLabel)
                : CompanionLines.NoResults(scopeLabel, folderBusy),
                hasResults: hits.Count > 0);
            // This is cleared before the look hold, so the list and reply settle while the face is
            // still looking.
            IsSearching = false;

            // The look time counts from before the debounce. With a 500 ms hold and 320 ms already
            // spent on debounce and search, the face waits 180 ms more. A slow search past 500 ms
            // adds no wait.
            var remaining = _lookHold - System.Diagnostics.Stopwatch.GetElapsedTime(lookStart);
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining, ct).ConfigureAwait(true);

            Mood = hits.Count > 0 ? FaceMood.Relief : FaceMood.Sad;

            // The count is awaited after the face resolves, so it never
            // holds the face back and arrives just after its result.
            var more = await outside.ConfigureAwait(true);
            // The count shows only beside a current answer that found something; an empty or
            // superseded answer keeps the zero set earlier.
            if (!ct.IsCancellationRequested && hits.Count > 0)
                MoreInAllFolders = more;
        }
        catch (OperationCanceledException)
        {
            // The generation moved on — expected every keystroke, not a
            // failure to show.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Search failed");
            // With no query, nothing in the cleared list is marked.
            ShowRows([], query: null);
            SetReply(CompanionLines.SearchFailed);
            Mood = FaceMood.None;
        }
        finally
        {
            // Only the current run may take the searching flag down.
            if (_runs.IsCurrent(run)) IsSearching = false;

            // The outside count is always observed, so a cancelled count
            // never goes unobserved.
            try
            {
                // CountMoreAsync turns every other failure into zero, so only cancellation can
                // surface here.
                await outside.ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
        }
    }

    // A folder picked with nothing typed is browsed, not searched: the
    // engine answers newest first and the face stays at rest. A read that
    // loses its race is dropped.
    private async Task BrowseAsync(
        string scope, string label, CancellationToken ct)
    {
        Mood = FaceMood.Rest;
        IsSearching = false;
        // The ask line is set before the read starts, so it shows while the folder loads.
        SetReply(CompanionLines.AskIn(label));
        try
        {
            var hits = await Task.Run(
                () => _search.BrowseRecentAsync(scope, BrowseLimit, ct), ct)
                .ConfigureAwait(true);
            // A browse that lost its race leaves the rows of the newer run in place.
            if (ct.IsCancellationRequested) return;
            // IsBrowsing must be set before ShowRows. Selecting the first row makes the pane read
            // IsBrowsing, and a browsed row has to reach the pane with no query to mark.
            IsBrowsing = true;
            ShowRows(hits, query: null);
        }
        catch (OperationCanceledException)
        {
            // Expected every keystroke, not a failure to show.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Browsing a folder failed");
            ShowRows([], null);
            SetReply(CompanionLines.SearchFailed);
        }
    }
    // How many files outside the scoped folder also match. Best effort:
    // a failure here only loses the outside count, never the answer.
    private async Task<int> CountMoreAsync(
        string query, string scope, CancellationToken ct)
    {
        try
        {
            // The count is drawn from the top TopK of an unscoped search, so it never exceeds
            // TopK. If 7 of those 20 lie outside the folder, the count is 7. Nothing here touches
            // bound state, so it may resume off the UI thread.
            var all = await Task.Run(
                () => _search.SearchAsync(query, TopK, ct: ct), ct)
                .ConfigureAwait(false);
            return CompanionLines.CountOutside(all, scope);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Counting results outside the folder failed");
            return 0;
        }
    }

    private void ShowRows(IReadOnlyList<SearchResult> hits, string? query)
    {
        Results.Clear();
        // With no query to mark (browse), a file name is shown whole
        // rather than gaining accidental match formatting.
        foreach (var hit in hits)
            Results.Add(
                new ResultRow(hit, MatchText.MarkMatches(MatchText.BareName(hit.FileName), query)));

        // The first row is always selected, which drives the pane. An empty list sets null and
        // closes it.
        SelectedRow = Results.Count > 0 ? Results[0] : null;
    }

    private void ResetToRest()
    {
        IsSearching = false;
        IsBrowsing = false;
        MoreInAllFolders = 0;
        ShowRows([], query: null);
        SetReply(string.Empty);

        Mood = FaceMood.Rest;
    }

    // Puts a suggestion in the box; the search then runs as if it had
    // been typed.
    public void ReplaceQuery(string query)
    {
        Query = query;
        QueryReplaced?.Invoke(this, EventArgs.Empty);
    }

    // Up and Down walk the result list from the box. Bottom and top hold
    // instead of wrapping. A keystroke with nothing to point at is
    // swallowed rather than moved.
    public void MoveSelection(int delta)
    {
        if (Results.Count == 0 || delta == 0) return;

        // With nothing selected, Down starts at the top and Up at the bottom. With 5 rows, Down
        // from index 4 stays at 4.
        var at = SelectedRow is null ? -1 : Results.IndexOf(SelectedRow);
        var next = at < 0
            ? delta > 0 ? 0 : Results.Count - 1
            : Math.Clamp(at + delta, 0, Results.Count - 1);

        SelectedRow = Results[next];
    }

    // Esc clears typing first, then returns a scoped search to all
    // folders. Returns true when this owns the keystroke; false (nothing
    // typed, not scoped) leaves the key to the window.
    public bool Escape()
    {
        if (Query.Length > 0)
        {
            Query = string.Empty;
            return true;
        }

        if (!_scope.IsScoped) return false;

        _scope.Clear();
        return true;
    }

    // Backspace in an empty scoped box returns to all folders.
    public bool BackspaceInEmptyBox()
    {
        // This answers false whenever a Backspace should edit text or there is no scope to leave.
        if (Query.Length > 0 || !_scope.IsScoped) return false;
        _scope.Clear();
        return true;
    }

    [RelayCommand]
    private void OpenSelected()
    {
        // Open and reveal both go through the existence check first. A file that is gone marks the
        // pane instead of calling out.
        var path = StillThere();
        if (path is null) return;

        // Never silently does nothing: a failed open reaches the user
        // through the pane's notice.
        if (!_open(path))
            Pane.Notice = "No app is set up to open this file.";
    }

    [RelayCommand]
    private void RevealSelected()
    {
        var path = StillThere();
        if (path is not null) _reveal(path);
    }

    [RelayCommand]
    private async Task CopyPathAsync()
    {
        if (SelectedRow is null) return;

        try
        {
            await _copy(SelectedRow.Hit.FilePath);
            await Pane.ShowCopiedAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Copy path to clipboard failed");
            Pane.Notice = "The clipboard is busy in another app. Try again.";
        }
    }

    [RelayCommand]
    private void Clear()
    {
        Query = string.Empty;
    }

    [RelayCommand]
    private void ClearScope()
    {
        _scope.Clear();
    }

    // One check a file every action passes through. When it is gone, the
    // pane marks it missing, so nothing downstream points at a path that
    // no longer exists.
    private string? StillThere()
    {
        if (SelectedRow is null) return null;

        var path = SelectedRow.Hit.FilePath;
        if (File.Exists(path)) return path;

        Pane.MarkMissing();
        return null;
    }
}
