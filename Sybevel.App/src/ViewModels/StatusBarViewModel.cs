using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.Engine.Scanned;
using Sybevel.Engine.Storage;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The bar along the bottom: one segment per folder with its count and progress, the truth line
/// ("4 folders · 29,843 files"), one word on what is happening, the files that cannot be
/// searched, and a popup listing the folders with Read again and Open.
/// </summary>
public sealed partial class StatusBarViewModel : ObservableObject
{
    private readonly FolderTreeService _tree;
    private readonly IScannedReadingStatus _scanned;
    private readonly ILibraryQueries _library;
    private readonly FolderActions _actions;
    private readonly SettingsViewModel _settings;
    private readonly Action<Action> _postToUi;
    private readonly ILogger<StatusBarViewModel> _logger;

    public StatusBarViewModel(
        FolderTreeService tree, IScannedReadingStatus scanned, ILibraryQueries library, FolderActions actions,
        SettingsViewModel settings, Action<Action> postToUi, ILogger<StatusBarViewModel> logger)
    {
        _tree = tree;
        _scanned = scanned;
        _library = library;
        _actions = actions;
        _settings = settings;
        _postToUi = postToUi;
        _logger = logger;

        _tree.Changed += (_, _) => Rebuild();
        // Raised from the reading thread.
        _scanned.Changed += (_, _) => _postToUi(UpdateRightStatus);
        Rebuild();
    }

    public ObservableCollection<StatusFolder> Segments { get; } = new();

    /// <summary>The popup's rows.</summary>
    public ObservableCollection<FolderRowViewModel> Rows { get; } = new();

    public bool HasFolders => Rows.Count > 0;

    [ObservableProperty] private string _summary = StatusBarText.Summary(0, 0);

    [ObservableProperty] private string _rightStatus = "";

    /// <summary>"2 files cannot be searched", or empty when every file can be.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSkipped))]
    private string _skippedText = "";

    public bool HasSkipped => SkippedText.Length > 0;

    private void Rebuild()
    {
        var now = DateTimeOffset.Now;
        var roots = _tree.Roots;
        Segments.Clear();
        Rows.Clear();
        foreach (var node in roots)
        {
            Segments.Add(StatusFolder.Of(node, now));
            Rows.Add(new FolderRowViewModel(node, now, new InlineConfirm("Remove", () => RemoveAsync(node.Path))));
        }

        OnPropertyChanged(nameof(HasFolders));
        Summary = StatusBarText.Summary(roots.Count, _tree.TotalFiles);
        UpdateRightStatus();
        // The skipped count only moves when reading ends, so it is not re-read on every step, nor
        // before the folders have loaded.
        if (_tree.IsLoaded && !_tree.IsIndexing) _ = RefreshSkippedAsync();
    }

    private void UpdateRightStatus() =>
        RightStatus = StatusBarText.RightStatus(_tree.Roots, _tree.IsPaused, _scanned.FilesLeft);

    private async Task RefreshSkippedAsync()
    {
        try
        {
            var report = await Task.Run(() => _library.GetSkippedFilesAsync()).ConfigureAwait(true);
            var count = report.Groups.Sum(g => g.Paths.Count);
            SkippedText = count > 0 ? StatusBarText.CannotSearch(count) : "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not count the skipped files");
        }
    }

    /// <summary>Opens Settings on the list of files that cannot be searched.</summary>
    [RelayCommand]
    private void OpenSkipped() => _settings.OpenSkippedList();

    [RelayCommand]
    private async Task ReadAgainAsync(string? path)
    {
        if (path is null) return;
        try
        {
            await _actions.ReadAgainAsync(path).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading a folder again from the status bar failed");
        }
    }

    [RelayCommand]
    private void Open(string? path)
    {
        if (path is not null && !_actions.Open(path))
            _logger.LogWarning("Could not open a folder from the status bar");
    }

    private async Task RemoveAsync(string path)
    {
        try
        {
            await _actions.RemoveAsync(path).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Removing a folder from the status bar failed");
        }
    }
}
