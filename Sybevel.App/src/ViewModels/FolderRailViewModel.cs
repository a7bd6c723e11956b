using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;

namespace Sybevel.App.ViewModels;

/// <summary>One row in the folder rail; the same object backs the Search context menu's Search in
/// list and the popover's verbs, so a change to one place shows everywhere.</summary>
/// <param name="key">Stable across rebuilds, so a live row is updated in place rather than recreated.</param>
/// <param name="kind">Folder rows search; group rows do not.</param>
public sealed partial class RailRow : ObservableObject
{
    public RailRow(string key, RailRowKind kind)
    {
        Key = key;
        Kind = kind;
    }

    public string Key { get; }
    public RailRowKind Kind { get; }
    public bool IsGroup => Kind == RailRowKind.Group;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty] private string? _path;

    /// <summary>A subfolder, drawn under its parent and marked with a corner glyph.</summary>
    [ObservableProperty] private bool _isSub;

    [ObservableProperty] private bool _hasChildren;
    [ObservableProperty] private bool _isExpanded;

    /// <summary>This folder is the current Search scope; the list is filtered to it.</summary>
    [ObservableProperty] private bool _isCurrent;

    [ObservableProperty] private bool _isIndexing;

    /// <summary>0 to 1, the shell around its dot istead of a spinner.</summary>
    [ObservableProperty] private double _progress;

    [ObservableProperty] private bool _isFailed;
    [ObservableProperty] private string? _tip;

    public string MarkName => Kind == RailRowKind.All
        ? "All folders"
        : "Search only in " + Name;
    public string ExpandName => "Show sub-folders of " + Name;

    /// <summary>
    /// MarkName and ExpandName are built from Name, so their bindings must be refreshed too.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(MarkName));
        OnPropertyChanged(nameof(ExpandName));
    }

    /// <summary>
    /// Key and Kind are not copied because Sync calls this only for rows whose keys match.
    /// IsCurrent is not copied either, because MarkCurrent sets it.
    /// </summary>
    internal void CopyFrom(RailRow other)
    {
        Name = other.Name;
        Path = other.Path;
        IsSub = other.IsSub;
        HasChildren = other.HasChildren;
        IsExpanded = other.IsExpanded;
        IsIndexing = other.IsIndexing;
        Progress = other.Progress;
        IsFailed = other.IsFailed;
        Tip = other.Tip;
    }
}

/// <summary>Drives the Folder Rail list: the All shortcut, the On this PC and Cloud groups, folders
/// under them, and their children once an arrow opens them.</summary>
public sealed partial class FolderRailViewModel : ObservableObject
{
    private const string AllKey = "all";

    private readonly FolderTreeService _tree;
    private readonly SearchScopeService _scope;
    private readonly AppStateService _state;
    private readonly SettingsViewModel? _settings;
    private readonly ILogger<FolderRailViewModel> _logger;
    /// <summary>
    /// Expanded folders are remembered by path, without regard to case, so they stay open across
    /// rebuilds.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Everything the list draws: groups, roots and open sub-rows. The rail
    /// binds this directly and the context menu indexes it.</summary>
    public ObservableCollection<RailRow> Rows { get; } = new();

    /// <summary>The scopable rows as their own collection, because it is what the Search context
    /// menu lists and a popup does not draw a group header.</summary>
    public ObservableCollection<RailRow> Marks { get; } = new();

    /// <summary>True once the folder tree has loaded with no folders in it.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasFolders))]
    private bool _isEmpty;

    /// <summary>The rail starts open; its state is remembered.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ToggleName))]
    private bool _isOpen = true;

    public bool HasFolders => !IsEmpty;
    public string ToggleName => IsOpen ? "Hide folders (Ctrl+B)" : "Show folders (Ctrl+B)";

    public FolderRailViewModel(
        FolderTreeService tree, SearchScopeService scope, AppStateService state,
        ILogger<FolderRailViewModel> logger, SettingsViewModel? settings = null)
        // Settings is a singleton like this view model. Nothing Settings needs may take this one
        // back as a dependency, or the pair would be their own knot.
    {
        _tree = tree;
        _scope = scope;
        _state = state;
        _settings = settings;
        _logger = logger;

        _tree.Changed += (_, _) => Rebuild();
        // A scope change alters no rows, so only the current marks are refreshed.
        _scope.Changed += (_, _) => MarkCurrent();
        Rebuild();
    }

    /// <summary>Reads the remembered state before the first frame.</summary>
    public async Task InitializeAsync()
    {
        try
        {
            // If reading fails, the rail keeps its default open state.
            IsOpen = await _state.GetBoolSettingAsync("rail_open", true);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not read the folder rail state");
        }
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        // The view flips before the save. If saving fails, the rail still changes, but the new
        // state is not remembered.
        IsOpen = !IsOpen;
        try
        {
            await _state.SetBoolSettingAsync("rail_open", IsOpen);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not save the folder rail state");
        }
    }

    /// <summary>A row click: All scopes nothing; a folder scopes to that folder, including the current
    /// one, which is how you narrow back down. Groups do nothing.</summary>
    [RelayCommand]
    private void Select(RailRow? row)
    {
        switch (row?.Kind)
        {
            case RailRowKind.All:
                _scope.Clear();
                return;
            case RailRowKind.Folder when row.Path is not null:
                // The tree's current name is preferred. The row's name is used only when the node
                // can no longer be found.
                _scope.Set(row.Path, _tree.Find(row.Path)?.Name ?? row.Name);
                return;
        }
    }

    /// <summary>The arrow only expands or collapses; the whole row is the click target, so a stray
    /// click can never re-scope the list.</summary>
    [RelayCommand]
    private void ToggleExpand(RailRow? row)
    {
        if (row is not null && row.HasChildren) SetExpanded(row, !row.IsExpanded);
    }

    /// <summary>Opens Settings on Folders; the popover can only tell you where to add a folder, because
    /// picking one is the dialog's job.</summary>
    [RelayCommand]
    private void AddFolder()
    {
        if (_settings is not null) _settings.Open(SettingsSection.Folders);
        else _state.NavigateTo(Screen.Settings);
    }

    /// <summary>The next row that can take focus, skipping the labels, which are not real rows. Walks
    /// from <paramref name="index"/> <paramref name="delta"/> rows; if nothing focusable is left it
    /// stays put rather than escaping back to the search box.</summary>
    public int Step(int index, int delta) => Step(Rows, index, delta);

    internal static int Step(IReadOnlyList<RailRow> rows, int index, int delta)
    {
        // Moves from index+delta in steps of delta and returns the first non-group row it meets.
        // It stops at either end of the list, so a delta of 1 or -1 never leaves the list.
        for (var i = index + delta; i >= 0 && i < rows.Count; i += delta)
            if (!rows[i].IsGroup) return i;
        return index;
    }

    /// <summary>Closes an open folder, or moves from a sub-folder up to its parent.</summary>
    public int Collapse(int index)
    {
        if (index < 0 || index >= Rows.Count) return index;
        var row = Rows[index];
        // The index is looked up again because Rebuild re-syncs Rows. Sync keeps this same
        // instance, since its key survives.
        if (row.HasChildren && row.IsExpanded) { SetExpanded(row, false); return Rows.IndexOf(row); }

        if (!row.IsSub) return index;
        // Children are always placed directly under their parent, so the nearest root folder row
        // above a sub-row is its parent.
        for (var i = index - 1; i >= 0; i--)
        {
            var parent = Rows[i];
            if (parent is not null && !parent.IsSub && parent.Kind == RailRowKind.Folder) return i;
        }
        return index;
    }

    public int Expand(int index)
    {
        if (index < 0 || index >= Rows.Count) return index;
        var row = Rows[index];
        if (!row.HasChildren) return index;
        if (!row.IsExpanded) { SetExpanded(row, true); return Rows.IndexOf(row); }
        // When the row is already open, this moves focus to its first child, which is the row
        // directly below it.
        return index + 1 < Rows.Count && Rows[index + 1].IsSub ? index + 1 : index;
    }

    private void SetExpanded(RailRow row, bool expanded)
    {
        // The All and group rows have no path, so they can never be expanded.
        if (row.Path is null) return;
        if (expanded) _expanded.Add(row.Path);
        else _expanded.Remove(row.Path);
        Rebuild();
    }

    private void Rebuild()
    {
        // Before the tree has loaded, Roots is also empty. Checking IsLoaded keeps the empty state
        // from flashing at startup.
        IsEmpty = _tree.IsLoaded && _tree.Roots.Count == 0;

        var fresh = BuildRows(_tree.Roots, _expanded.Contains);
        Sync(Rows, fresh);
        // Marks is synced from Rows after Rows has been synced, so both collections hold the same
        // instances. A status change on a row therefore shows in both places.
        Sync(Marks, Rows.Where(r => !r.IsGroup).ToList());
        // New rows start with IsCurrent false, and CopyFrom does not carry IsCurrent across. The
        // scope has to be re-marked after every rebuild.
        MarkCurrent();
    }

    private void MarkCurrent()
    {
        foreach (var row in Rows) row.IsCurrent = IsCurrentRow(row, _scope.ScopePath);
    }

    internal static bool IsCurrentRow(RailRow row, string? scopePath) => row.Kind switch
    {
        RailRowKind.All => scopePath is null,
        RailRowKind.Folder => scopePath is not null
            && string.Equals(row.Path, scopePath, StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    /// <summary>Builds the flat list: All, then the On this PC and Cloud groups in that order with their
    /// folders, and each open folder's immediate children under it. Children are drawn
    /// the moment their arrow is open rather than staged in after a pause.</summary>
    internal static List<RailRow> BuildRows(IReadOnlyList<FolderNode> roots, Func<string, bool> isExpanded)
    {
        var rows = new List<RailRow>();
        // With no roots there is no All row either, and Sync then empties Rows and Marks.
        if (roots.Count == 0) return rows;

        rows.Add(new RailRow(AllKey, RailRowKind.All)
        {
            Name = "All folders",
            Tip = "Search every folder"
        });
        AddGroup(rows, "local", "On this PC", roots.Where(r => !r.IsCloud), isExpanded);
        AddGroup(rows, "cloud", "Cloud", roots.Where(r => r.IsCloud), isExpanded);
        return rows;
    }

    private static void AddGroup(List<RailRow> rows, string id, string label, IEnumerable<FolderNode> roots,
                                 Func<string, bool> isExpanded)
    {
        var group = roots.ToList();
        if (group.Count == 0) return;                                     // A group with nothing in it is omitted.
        rows.Add(new RailRow("group:" + id, RailRowKind.Group) { Name = label });

        foreach (var node in group)
        {
            // A path stays in the expanded set even if its node loses its children. Such a node is
            // drawn closed, and it opens again if its children come back.
            var open = node.Children.Count > 0 && isExpanded(node.Path);
            rows.Add(FolderRow(node, open));
            if (!open) continue;

            foreach (var child in node.Children)
                rows.Add(FolderRow(child, expanded: false));
        }
    }

    private static RailRow FolderRow(FolderNode node, bool expanded)
    {
        var indexing = node.Status == FolderStatus.Indexing;
        var failed = node.Status == FolderStatus.Failed;

        // The key uses the upper-cased path, matching the case-insensitive expanded set and scope
        // check. Paths that differ only in case map to one row.
        return new RailRow("folder:" + node.Path.ToUpperInvariant(), RailRowKind.Folder)
        {
            Name = node.Name,
            Path = node.Path,
            IsSub = !node.IsRoot,
            HasChildren = node.Children.Count > 0,
            IsExpanded = expanded,
            IsIndexing = indexing && node.IsRoot,
            Progress = indexing && node.Discovered > 0
                ? Math.Clamp((double)node.Indexed / node.Discovered, 0, 1) : 0,
            IsFailed = failed && node.IsRoot, // The warning sits on the folder itself, not every child of it.
            Tip = failed && node.ErrorText is not null ? node.Path + "\n" + node.ErrorText : node.Path
        };
    }

    /// <summary>Moves <paramref name="target"/> to match <paramref name="fresh"/>, reusing an existing
    /// row wherever its key survived so a rebuild during indexing never recreates the whole list.</summary>
    internal static void Sync(ObservableCollection<RailRow> target, IReadOnlyList<RailRow> fresh)
    {
        // Rows before index i already match fresh. Each wanted key is searched for only from i
        // onward, and then it is inserted, moved, or updated in place.
        for (var i = 0; i < fresh.Count; i++)
        {
            var wanted = fresh[i];
            var found = -1;
            for (var j = i; j < target.Count; j++)
                if (target[j].Key == wanted.Key) { found = j; break; }

            if (found < 0) { target.Insert(i, wanted); continue; }
            if (found != i) target.Move(found, i);
            // When Marks is synced from Rows, the found row is the same instance as the wanted
            // one, so copying is skipped.
            if (!ReferenceEquals(target[i], wanted)) target[i].CopyFrom(wanted);
        }
        while (target.Count > fresh.Count) target.RemoveAt(target.Count - 1);
    }
}
