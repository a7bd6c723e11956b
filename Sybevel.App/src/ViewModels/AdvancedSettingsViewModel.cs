using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.Engine;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Storage;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The Advanced tab: typical people never open it. Here are the rare acts — read everything again, wipe the stored
/// index — and the two doubt-relievers that aren't rare at all: how big the index is on disk, and opening the records
/// folder.
///
/// Every action here touches only Sybevel's own files. Folders on the PC are never changed, and that is said plainly
/// wherever an action would sound like it could do otherwise.
/// </summary>
public sealed partial class AdvancedSettingsViewModel : ObservableObject
{
    private readonly AppStateService _state;
    private readonly IIndexQueueService _queue;
    private readonly ILibraryQueries _library;
    private readonly FolderTreeService _tree;
    private readonly FileLauncher _launcher;
    private readonly ILogger<AdvancedSettingsViewModel> _logger;

    public AdvancedSettingsViewModel(AppStateService state, IIndexQueueService queue, ILibraryQueries library,
        FolderTreeService tree, FileLauncher launcher, ILogger<AdvancedSettingsViewModel> logger)
    {
        _state = state;
        _queue = queue;
        _library = library;
        _tree = tree;
        _launcher = launcher;
        _logger = logger;

        RebuildConfirm = new InlineConfirm("Read all again", RebuildAllAsync);
        ClearConfirm = new InlineConfirm("Delete index", ClearAsync);

        // The button's enabled state follows its confirm: a confirm that opens or closes from anywhere (Esc, lost
        // focus, the other confirm) must be reflected in whether the button can be pressed again.
        RebuildConfirm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(InlineConfirm.IsOpen)) BeginRebuildCommand.NotifyCanExecuteChanged();
        };
        ClearConfirm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(InlineConfirm.IsOpen)) BeginClearCommand.NotifyCanExecuteChanged();
        };
    }

    public InlineConfirm RebuildConfirm { get; }

    public InlineConfirm ClearConfirm { get; }

    // The size counts as known only once a measure has landed. Cleared in RefreshAsync before each new measure.
    [ObservableProperty] private bool _isIndexSizeKnown;

    [ObservableProperty] private string _indexSizeText = "";

    /// <summary>Opening the Records folder failed — the shell may have nothing to open it WITH.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActionError))] private string _actionError = "";

    /// <summary>
    /// An empty string means no error, so success paths reset it to empty rather than null.
    /// </summary>
    public bool HasActionError => ActionError.Length > 0;

    /// <summary>
    /// Redraws the index size. Run each time the page is shown, because it moves while the page sits open: a rebuild
    /// finishing offscreen, for one.
    /// </summary>
    public async Task RefreshAsync()
    {
        IsIndexSizeKnown = false;
        // Until the measure lands, the row shows the "not yet" text rather than a stale size.
        IndexSizeText = StatusBarText.IndexSizeNotYet;

        try
        {
            // Task.Run keeps the measure off the UI thread. ConfigureAwait(true) resumes on the
            // captured context, so the bound properties are set there.
            var bytes = await Task.Run(() => _library.GetIndexSizeBytes()).ConfigureAwait(true);
            IndexSizeText = StatusBarText.Size(bytes);
            // Set only after the text. If the measure throws, the flag stays false and the row
            // keeps the not-yet text.
            IsIndexSizeKnown = true;
        }
        catch (Exception ex)
        {
            // Never user-facing.
            _logger.LogError(ex, "Could not measure the index database size");
        }
    }

    /// <summary>
    /// Opens the inline confirm for a full re-read. Opening a second confirm closes the first, so two prompts can't
    /// sit open at once, and the button's enabled state reads from these flags so a held-open confirm can't be acted
    /// on either.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBeginRebuild))]
    private void BeginRebuild()
    {
        ClearConfirm.Keep();
        RebuildConfirm.Open($"Read all {StatusBarText.Count(_tree.TotalFiles)} files again? "
            + "Results may be incomplete until Sybevel finishes.");
    }

    private bool CanBeginRebuild() => !RebuildConfirm.IsOpen;

    private bool CanBeginClear() => !ClearConfirm.IsOpen;

    [RelayCommand(CanExecute = nameof(CanBeginClear))]
    private void BeginClear()
    {
        RebuildConfirm.Keep();
        ClearConfirm.Open("Delete the index? Everything Sybevel has read is erased, and search finds nothing until it "
            + "reads your folders again at the next start. Your files and folders are not touched.");
    }

    /// <summary>
    /// Closes any open confirm. Reports whether one was open, so the shell can keep Esc from also closing the panel —
    /// cancelling a prompt must not dismiss what it was asking about.
    /// </summary>
    public bool CloseConfirms()
    {
        // Read before the Keep calls below. Once they close both prompts, IsOpen is false for each
        // and the answer would always be false.
        var wasOpen = RebuildConfirm.IsOpen || ClearConfirm.IsOpen;
        RebuildConfirm.Keep();
        ClearConfirm.Keep();
        return wasOpen;
    }

    /// <summary>
    /// Queues every indexed folder as a fresh read, each one as its own job. The list is the folder LIST, not the file
    /// count: the engine re-reads files as it reaches them.
    ///
    /// A folder that fails to queue doesn't hide behind a success count: it is named, so the person knows exactly which
    /// lines didn't take.
    /// </summary>
    internal async Task RebuildAllAsync()
    {
        // Clears the last action's message so an old failure doesn't stay on screen through this
        // run; each failure path below sets it again.
        ActionError = "";

        IReadOnlyList<string> folders;
        try
        {
            folders = await Task.Run(() => _state.GetIndexedFoldersAsync()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not read the folder list for a rebuild");
            ActionError = "Could not read your files again. Try again.";
            return;
        }

        var failed = new List<string>();

        // Each folder is awaited in turn and its failure is caught on its own, so one bad folder
        // doesn't stop the rest from being queued. An empty list queues nothing and shows no
        // error.
        foreach (var path in folders)
        {
            try
            {
                await Task.Run(() => _queue.EnqueueAsync(path, EnqueueMode.Rebuild)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Rebuild failed for {Path}", path);
                // Only the display name goes into the message; the full path stays in the log. Two
                // failures read as "Could not read A, B again. Try again."
                failed.Add(FolderTreeService.NameOf(path));
            }
        }

        if (failed.Count > 0)
        {
            ActionError = $"Could not read {string.Join(", ", failed)} again. Try again.";
        }
    }

    /// <summary>
    /// Cancels the engine's work, wipes the index, then redraws. Cancel goes FIRST: a walk still running into the
    /// store is what makes a clear look like Sybevel brought it back. Only Sybevel's own data is touched; the PC folders
    /// stay exactly as they were.
    /// </summary>
    internal async Task ClearAsync()
    {
        ActionError = "";

        try
        {
            // MarkAllUnread runs only after the wipe has completed. If cancelling or clearing
            // throws, the catch returns before it, and the size is not redrawn either.
            await _queue.CancelAllAsync().ConfigureAwait(true);
            await Task.Run(() => _state.ClearAllIndexedDataAsync()).ConfigureAwait(true);
            _queue.MarkAllUnread();
            _logger.LogInformation("Index cleared via Settings");
        }
        catch (Exception ex)
        {
            // Settles the inline action rather than leaving a silent failure — Advanced has no banner surface.
            _logger.LogError(ex, "Clearing the index failed");
            ActionError = "Could not delete the index. Try again.";
            return;
        }

        // Redrawn only after a successful clear, so the size row shows the emptied store.
        // RefreshAsync first swaps in the not-yet text and logs its own failures.
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Opens where Sybevel keeps its records. Never surfaces a raw message — a failed launch is one honest line.
    /// </summary>
    [RelayCommand]
    private void OpenLogs() =>
        ActionError = _launcher.TryOpen(AppPaths.LogsDirectory)
            ? ""
            : "Could not open the records folder.";
}
