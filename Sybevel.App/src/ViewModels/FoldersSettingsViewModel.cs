using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.Engine.Storage;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The Folders group: the folders on this PC and in the cloud, each with Open, Read again and
/// Remove (asked first), Add folder, and the list of files that cannot be searched.
/// </summary>
public sealed partial class FoldersSettingsViewModel : ObservableObject, IDisposable
{
    private readonly FolderTreeService _tree;
    private readonly FolderActions _actions;
    private readonly ILibraryQueries _library;
    private readonly ILogger<FoldersSettingsViewModel> _logger;

    // One confirm per folder, kept across rebuilds so a question left open survives the list
    // being redrawn while a folder is read.
    private readonly Dictionary<string, InlineConfirm> _confirms = new(StringComparer.OrdinalIgnoreCase);

    public FoldersSettingsViewModel(
        FolderTreeService tree, FolderActions actions, ILibraryQueries library,
        ILogger<FoldersSettingsViewModel> logger)
    {
        _tree = tree;
        _actions = actions;
        _library = library;
        _logger = logger;

        _tree.Changed += OnTreeChanged;
        Rebuild();
    }

    public ObservableCollection<FolderRowViewModel> LocalRows { get; } = new();

    public ObservableCollection<FolderRowViewModel> CloudRows { get; } = new();

    public bool HasCloud => CloudRows.Count > 0;

    /// <summary>True once the folders have loaded and there are none.</summary>
    public bool IsEmpty => _tree.IsLoaded && _tree.Roots.Count == 0;

    /// <summary>What the folders are doing now (reading, failed, paused), or null.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActivity))]
    private FolderActivity? _activity;

    public bool HasActivity => Activity is not null;

    /// <summary>Set when the page was opened to show the skipped files.</summary>
    [ObservableProperty] private bool _isSkippedListFlagged;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActionError))]
    private string _actionError = "";

    public bool HasActionError => ActionError.Length > 0;

    /// <summary>The files that cannot be searched, one group per reason.</summary>
    [ObservableProperty] private IReadOnlyList<SkippedFileGroup> _skippedGroups = Array.Empty<SkippedFileGroup>();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSkipped))]
    private string _skippedText = "";

    public bool HasSkipped => SkippedText.Length > 0;

    /// <summary>"3 files are of a type Sybevel cannot read yet", or empty.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsupported))]
    private string _unsupportedText = "";

    public bool HasUnsupported => UnsupportedText.Length > 0;

    private void OnTreeChanged(object? sender, EventArgs e)
    {
        Rebuild();
        // As in the status bar: the skipped list is read again once the folders have settled.
        if (_tree.IsLoaded && !_tree.IsIndexing) _ = RefreshSkippedAsync();
    }

    private void Rebuild()
    {
        var now = DateTimeOffset.Now;
        var roots = _tree.Roots;
        LocalRows.Clear();
        CloudRows.Clear();
        foreach (var node in roots)
            (node.IsCloud ? CloudRows : LocalRows).Add(new FolderRowViewModel(node, now, ConfirmFor(node.Path)));

        // Confirms of folders that are gone go with them.
        foreach (var path in _confirms.Keys.Where(p => !roots.Any(r => string.Equals(r.Path, p, StringComparison.OrdinalIgnoreCase))).ToList())
            _confirms.Remove(path);

        Activity = FolderActivity.Of(roots);
        // The settings navigation listens to PropertyChanged only, so every rebuild is announced.
        OnPropertyChanged(nameof(LocalRows));
        OnPropertyChanged(nameof(CloudRows));
        OnPropertyChanged(nameof(HasCloud));
        OnPropertyChanged(nameof(IsEmpty));
    }

    private InlineConfirm ConfirmFor(string path)
    {
        if (!_confirms.TryGetValue(path, out var confirm))
        {
            confirm = new InlineConfirm("Remove", () => RemoveAsync(path));
            _confirms[path] = confirm;
        }
        return confirm;
    }

    /// <summary>Closes every open question; true when one was open.</summary>
    public bool CloseConfirms()
    {
        var wasOpen = _confirms.Values.Any(c => c.IsOpen);
        foreach (var confirm in _confirms.Values) confirm.Keep();
        return wasOpen;
    }

    [RelayCommand]
    private void BeginRemove(FolderRowViewModel? row)
    {
        if (row is null) return;
        // One question at a time.
        CloseConfirms();
        row.RemoveConfirm.Open(FolderRowViewModel.RemoveText(row.Name, row.FileCount));
    }

    private async Task RemoveAsync(string path)
    {
        ActionError = "";
        try
        {
            await _actions.RemoveAsync(path).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Removing a folder failed");
            ActionError = $"Could not remove {FolderTreeService.NameOf(path)}. Try again.";
        }
    }

    [RelayCommand]
    private void Open(FolderRowViewModel? row)
    {
        if (row is null) return;
        ActionError = _actions.Open(row.Path) ? "" : $"Could not open {row.Name}.";
    }

    [RelayCommand]
    private async Task ReadAgainAsync(FolderRowViewModel? row)
    {
        if (row is null) return;
        ActionError = "";
        try
        {
            await _actions.ReadAgainAsync(row.Path).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading a folder again failed");
            ActionError = $"Could not read {row.Name} again. Try again.";
        }
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        ActionError = "";
        string? path = null;
        try
        {
            var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (owner?.StorageProvider is not { } storage) return;

            var pick = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Pick a folder to search",
                AllowMultiple = false,
            }).ConfigureAwait(true);
            // Cancelled, or a folder with no path on this PC.
            path = pick.Count > 0 ? pick[0].TryGetLocalPath() : null;
            if (string.IsNullOrEmpty(path)) return;

            await _actions.AddAsync(path).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Adding a folder failed");
            ActionError = path is null
                ? "Could not open the folder picker. Try again."
                : $"Could not add {FolderTreeService.NameOf(path)}. Try again.";
        }
    }

    /// <summary>Reads the files that cannot be searched again.</summary>
    public async Task RefreshSkippedAsync()
    {
        try
        {
            var report = await Task.Run(() => _library.GetSkippedFilesAsync()).ConfigureAwait(true);
            SkippedGroups = report.Groups
                .Where(g => g.Paths.Count > 0)
                .Select(g => new SkippedFileGroup(StatusBarText.Reason(g.Reason), g.Paths))
                .ToList();
            var count = report.Groups.Sum(g => g.Paths.Count);
            SkippedText = count > 0 ? StatusBarText.CannotSearch(count) : "";
            UnsupportedText = StatusBarText.Unsupported(report.UnsupportedCount);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the skipped files");
        }
    }

    public void Dispose() => _tree.Changed -= OnTreeChanged;
}

/// <summary>Files that cannot be searched for one reason, "Password protected", with their paths.</summary>
public sealed record SkippedFileGroup(string Reason, IReadOnlyList<string> Paths)
{
    public string Title => $"{Reason} ({StatusBarText.Count(Paths.Count)})";
}
