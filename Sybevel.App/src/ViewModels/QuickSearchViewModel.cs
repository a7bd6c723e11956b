using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Controls;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.Engine.Licensing;
using Sybevel.Engine.Search;

namespace Sybevel.App.ViewModels;

// The find-anything window's whole brain. A command palette showing at most
// five results, opening the file on Enter and handing back to the big window otherwise.
// No directory cards, previews, folder breadcrumb or match count: the rows
// appear the instant the lookup does.
public sealed partial class QuickSearchViewModel : ObservableObject
{
    internal const int MaxRows = 5;
    internal const int TopK = 20;
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(150);

    // The face's "look" hold. Deliberately longer than the debounce, so the face is
    // seen looking even when the search itself is over almost at once.
    private static readonly TimeSpan DefaultLookHold = TimeSpan.FromMilliseconds(500);

    private readonly ISearchService _search;
    private readonly SearchRuns _runs = new();
    private readonly Func<IReadOnlyList<FolderNode>> _roots;
    private readonly Func<string, bool> _open;
    private readonly Action<string> _reveal;
    private readonly ILogger<QuickSearchViewModel> _logger;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _lookHold;
    private readonly string _profile;

    // Stopwatch ticks, for a fine-grained measure of how long the face has been looking.
    private long _lookSince;

    [ObservableProperty] private string _query = string.Empty;
    // -1 while nothing is highlighted, which it is until the lookup has something to
    // show and never once it has nothing: Enter would otherwise open a row the user
    // never selected.
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SelectedResult))] private int _selectedIndex = -1;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasStatus), nameof(HasBody))]
    private string _statusText = string.Empty;
    [ObservableProperty] private bool _nothingFound;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasMore), nameof(MoreText))]
    private int _moreCount;
    [ObservableProperty] private FaceMood _mood;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasScope))] private string? _scopePath;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ScopeText))] private string? _scopeLabel;
    [ObservableProperty] private string _placeholder = CompanionLines.Placeholder(null, true);

    public ObservableCollection<QuickSearchRow> Results { get; } = new();

    public QuickSearchRow? SelectedResult =>
        SelectedIndex >= 0 && SelectedIndex < Results.Count ? Results[SelectedIndex] : null;

    public bool HasResults => Results.Count > 0;
    public bool HasStatus => StatusText.Length > 0;
    // The results body fills the card exactly when either has content to show.
    public bool HasBody => HasResults || HasStatus;
    public bool HasMore => MoreCount > 0;
    public string MoreText => $"{MoreCount} more in Sybevel";
    public bool HasScope => ScopePath is not null;

    // "in Downloads/Reports".
    public string ScopeText => ScopeLabel is null ? string.Empty : "in " + ScopeLabel;

    /// <summary>The window asks the pane to hide itself. Search stays alive, so the
    /// next hotkey press starts with the query and the results exactly as left.</summary>
    public event EventHandler? HideRequested;
    public event EventHandler<QuickSearchHandOver>? OpenInSybevelRequested;

    public QuickSearchViewModel(
        ISearchService search,
        FolderTreeService folders,
        FileLauncher launcher,
        ILicenseState license,
        ILogger<QuickSearchViewModel> logger)
        : this(search, () => folders.Roots, launcher.TryOpen, launcher.RevealInShell,
               logger, DefaultDebounce, DefaultLookHold,
               Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
    {
        // The refresh is not awaited. Until the roots load, the cycling trail holds only the
        // unscoped entry, so cycling does nothing.
        if (!folders.IsLoaded) _ = folders.RefreshAsync();
        Placeholder = CompanionLines.Placeholder(null, license.Current.IsProUnlocked);
        // Posted through the UI dispatcher so the bound placeholder is set on the UI thread,
        // whichever thread raises Changed.
        license.Changed += (_, _) => Dispatcher.UIThread.Post(
            () => Placeholder = CompanionLines.Placeholder(null, license.Current.IsProUnlocked));
    }

    // The engine seam every test and the public constructor go through.
    internal QuickSearchViewModel(
        ISearchService search,
        Func<IReadOnlyList<FolderNode>> roots,
        Func<string, bool> open,
        Action<string> reveal,
        ILogger<QuickSearchViewModel> logger,
        TimeSpan debounce,
        TimeSpan lookHold,
        string profile)
    {
        _search = search;
        _roots = roots;
        _open = open;
        _reveal = reveal;
        _logger = logger;
        _debounce = debounce;
        _lookHold = lookHold;
        _profile = profile;

        // The collection drives the properties the view binds.
        Results.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(HasBody));
            // Rows are replaced wholesale, so a kept index has to re-raise Selected.
            OnPropertyChanged(nameof(SelectedResult));
        };
    }

    /// <summary>The in-flight lookup, exposed for tests: the seam takes no UI
    /// dispatcher, so a test has to wait on the debounce through this instead.</summary>
    internal Task PendingSearch { get; private set; } = Task.CompletedTask;

    partial void OnQueryChanged(string value) => Research();

    /// <summary>
    /// Each change replaces PendingSearch, so a test always awaits the latest run.
    /// </summary>
    private void Research() => PendingSearch = DebouncedSearchAsync(Query);

    /// <summary>Clamped, never wrapping: Down on the last result stays on the last
    /// result.</summary>
    public void MoveSelection(int delta)
    {
        var count = Results.Count;
        if (count == 0 || delta == 0) return;
        // With nothing highlighted, Down starts at the first row and Up at the last.
        SelectedIndex = SelectedIndex < 0
            ? (delta > 0 ? 0 : count - 1)
            : Math.Clamp(SelectedIndex + delta, 0, count - 1);
    }

    /// <summary>No scope, then each root folder and its children in the tree's own order,
    /// then no scope again.</summary>
    public void CycleScope(int direction)
    {
        // The wrap is computed over the whole trail, so either end leads back to no scope.
        var trail = new List<FolderNode?> { null };
        foreach (var root in _roots())
        {
            trail.Add(root);
            trail.AddRange(root.Children);
        }
        var current = ScopePath is null
            ? 0
            : trail.FindIndex(n => n is not null && string.Equals(n.Path, ScopePath, StringComparison.OrdinalIgnoreCase));
        // A scope path no longer in the tree counts as no scope, so cycling restarts from the
        // front instead of failing.
        if (current < 0) current = 0;
        // Math.Sign makes any direction one step. The double modulo keeps a backward step
        // non-negative: from index 0 with four entries, (-1 % 4 + 4) % 4 = 3, the last folder.
        var next = trail[((current + Math.Sign(direction)) % trail.Count + trail.Count) % trail.Count];
        SetScope(next?.Path, next?.Name);
    }

    [RelayCommand]
    private void ClearScope() => SetScope(null, null);

    // Backspace with nothing typed removes the scope tag, like a chip.
    public bool TryRemoveScopeFromEmptyBox()
    {
        if (Query.Length > 0 || !HasScope) return false;
        SetScope(null, null);
        return true;
    }

    private void SetScope(string? path, string? label)
    {
        // A path matching the current one, ignoring case, changes nothing, the label included, and
        // starts no new search.
        if (string.Equals(path, ScopePath, StringComparison.OrdinalIgnoreCase)) return;
        ScopePath = path;
        ScopeLabel = label;
        Research();
    }

    private async Task DebouncedSearchAsync(string query)
    {
        var run = _runs.Start();
        // The continuation must return to the UI context, because everything after it touches
        // bound properties and Results.
        try { await SearchCoreAsync(query, run).ConfigureAwait(true); }
        finally { _runs.Finish(run); }
    }

    private async Task SearchCoreAsync(string query, CancellationTokenSource run)
    {
        var token = run.Token;
        // A blank or whitespace query clears at once, with no debounce and no engine call.
        if (string.IsNullOrWhiteSpace(query)) { ResetResults(); return; }

        IsSearching = true;
        // The start time is stamped only on entering Look. Typing on keeps the first timestamp, so
        // the hold counts from when the face began looking, not from each keystroke.
        if (Mood != FaceMood.Look) { Mood = FaceMood.Look; _lookSince = Stopwatch.GetTimestamp(); }

        try
        {
            if (_debounce > TimeSpan.Zero) await Task.Delay(_debounce, token).ConfigureAwait(true);

            // The scope is read after the debounce and captured, so the background lambda uses one
            // fixed value and never reads the property off the UI thread.
            var scope = ScopePath;
            var hits = await Task.Run(() => _search.SearchAsync(query, TopK, scope, token), token)
                .ConfigureAwait(true);
            // A run cancelled while the engine worked must not overwrite the rows of the run that
            // replaced it.
            if (token.IsCancellationRequested) return;

            Results.Clear();
            foreach (var hit in hits.Take(MaxRows)) Results.Add(ToRow(hit, query));
            // The engine is asked for up to TopK hits but only MaxRows show. With 12 hits, 5 rows
            // appear and MoreCount is 7.
            MoreCount = Math.Max(0, hits.Count - MaxRows);
            SelectedIndex = hits.Count > 0 ? 0 : -1;
            NothingFound = hits.Count == 0;
            StatusText = NothingFound ? "Nothing found." : string.Empty;
            // The busy flag drops as soon as the rows are in, while the face may keep looking
            // through the hold below.
            IsSearching = false;

            // Short searches finish faster than the eye can register the look. Stay for
            // what is left of the hold, then show the answer.
            var elapsed = Stopwatch.GetElapsedTime(_lookSince);
            // The delay takes the run's token, so a newer keystroke cuts the hold short and leaves
            // the face in Look. With a search done 120 ms after the look began and a 500 ms hold,
            // this waits 380 ms.
            if (elapsed < _lookHold) await Task.Delay(_lookHold - elapsed, token).ConfigureAwait(true);
            Mood = NothingFound ? FaceMood.Sad : FaceMood.Mouth;
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // A failure leaves an empty list with a status line. NothingFound stays false, so it
            // is not shown as an empty result.
            _logger.LogError(e, "Quick search failed");
            Results.Clear();
            MoreCount = 0;
            NothingFound = false;
            StatusText = "Search failed.";
            Mood = FaceMood.None;
        }
        finally
        {
            // Only the current run may clear the flag. Otherwise a superseded run finishing late
            // would switch off the indicator of the search that replaced it.
            if (_runs.IsCurrent(run)) IsSearching = false;
        }
    }

    private QuickSearchRow ToRow(SearchResult hit, string query) => new(
        hit,
        MatchText.MarkMatches(MatchText.BareName(hit.FileName), query),
        MatchLine(hit),
        WherePrefix(hit),
        Folder(hit, _profile));

    // One idea per row. The chunk carries a one-line header that is not
    // for this row, so it is stripped before the passage is cleaned.
    internal static string MatchLine(SearchResult hit) =>
        MatchText.CleanPassage(ChunkText.StripHeader(hit.Snippet), " · ");

    // A bare filename is not an answer, so every row says where in the file it matched
    // and never how far off it was.
    internal static string WherePrefix(SearchResult hit)
    {
        var where = MatchText.WhereLabel(hit.SectionHeading, hit.PageNumber, hit.Extension);
        // An empty label adds no dangling separator.
        return where.Length == 0 ? string.Empty : where + " · ";
    }

    // The profile stripped off the front, or the whole directory when it sits outside
    // the profile.
    internal static string Folder(SearchResult hit, string profile)
    {
        var dir = Path.GetDirectoryName(hit.FilePath) ?? string.Empty;
        var prefix = profile.TrimEnd('\\', '/') + '\\';
        return profile.Length > 0
            && dir.Length > prefix.Length
            && dir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? dir[prefix.Length..]
                : dir;
    }

    [RelayCommand]
    private void OpenSelected()
    {
        if (SelectedResult is not { } row || !FileStillThere(row.Hit.FilePath)) return;
        // A failed open keeps the pane up; pulling it away with the file unseen reads as
        // the search having quit.
        if (!_open(row.Hit.FilePath)) { StatusText = "Could not open the file. No app is set to open it."; return; }
        HideRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void RevealSelected()
    {
        if (SelectedResult is not { } row || !FileStillThere(row.Hit.FilePath)) return;
        _reveal(row.Hit.FilePath);
        HideRequested?.Invoke(this, EventArgs.Empty);
    }

    // Hands the query and scope over to the main window.
    [RelayCommand]
    private void OpenInSybevel()
    {
        // The query is trimmed before it is handed over.
        OpenInSybevelRequested?.Invoke(this, new QuickSearchHandOver(Query.Trim(), ScopePath, ScopeLabel));
        HideRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    public void Clear()
    {
        _runs.Cancel();
        // The scope fields are set directly rather than through SetScope, so only the Query change
        // starts a run.
        ScopePath = null; ScopeLabel = null;
        Query = string.Empty;
        // Needed when Query was already empty, since then no change is raised and no run resets
        // the rows.
        ResetResults();
    }

    // Shared by Clear and the empty-query path.
    private void ResetResults()
    {
        Results.Clear();
        SelectedIndex = -1;
        MoreCount = 0;
        NothingFound = false;
        StatusText = string.Empty;
        IsSearching = false;
        Mood = FaceMood.Rest;
    }

    private bool FileStillThere(string path)
    {
        if (File.Exists(path)) return true;
        // Silence looks like the launch did nothing, which is the bug this guards.
        StatusText = "This file was moved or deleted.";
        return false;
    }
}
