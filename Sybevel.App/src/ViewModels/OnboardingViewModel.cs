using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Controls;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.App.Services.QuickSearch;
using Sybevel.Engine.Indexing;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The first run: four steps. Meet Sybevel, say which folders you want searched, the
/// quick search shortcut, the key.
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// Must equal the length of StepNames; GoTo rejects any step at or past this count.
    /// </summary>
    public const int StepCount = 4;

    /// <summary>The step where a person picks folders, the one place you can be stuck.</summary>
    public const int FoldersStep = 1;

    /// <summary>The step that explains the shortcut.</summary>
    public const int ShortcutStep = 2;

    /// <summary>The last step, the one that runs onboarding.</summary>
    public const int KeyStep = 3;

    //Copy shown for a state of our own. Internal so the tests pin what a person reads,
    // not the literal string twice over.
    internal const string PickOneError = "Pick at least one folder.";
    internal const string DemoFailedNote = "The example files could not be added. Your folders are being read.";
    internal const string ExamplesOnlyFailedError = "The example files could not be added. Go back and pick a folder, or try again.";
    internal const string StartupFailedNote = "Sybevel could not be set to start with Windows. You can try again in Settings.";
    internal const string SaveFailedError = "Could not save your choices. Try again.";
    internal const string PickerFailedError = "Could not open the folder picker. Try again.";

    /// <summary>Used when the shortcut could not be worked out.</summary>
    internal const string DefaultHotkeyLabel = "Ctrl+Shift+Space";

    /// <summary>
    /// Indexed by step number, so the order must match FoldersStep, ShortcutStep and KeyStep.
    /// </summary>
    private static readonly string[] StepNames = { "Meet Sybevel", "Folders", "Quick search", "Key" };

    private readonly AppStateService _state;
    private readonly IDemoFolderService _demo;
    private readonly IIndexQueueService _queue;
    private readonly IStartupRegistration _startup;
    private readonly IQuickSearchHotkey _hotkey;
    private readonly IBackgroundMode _background;
    private readonly ILogger<OnboardingViewModel> _logger;

    [ObservableProperty]
    private int _stepIndex;

    public OnboardingViewModel(
        AppStateService state,
        IDemoFolderService demo,
        IIndexQueueService queue,
        IStartupRegistration startup,
        IQuickSearchHotkey hotkey,
        IBackgroundMode background,
        KeyEntryViewModel keyEntry,
        ILogger<OnboardingViewModel> logger)
        : this(state, demo, queue, startup, hotkey, background, keyEntry, logger,
               RecommendedFolders.Discover())
    {
    }

    //Two long parameter lists is honest here: the seam is for tests.
    internal OnboardingViewModel(
        AppStateService state,
        IDemoFolderService demo,
        IIndexQueueService queue,
        IStartupRegistration startup,
        IQuickSearchHotkey hotkey,
        IBackgroundMode background,
        KeyEntryViewModel keyEntry,
        ILogger<OnboardingViewModel> logger,
        IReadOnlyList<RecommendedFolder> recommended)
    {
        KeyEntry = keyEntry;
        KeyEntry.PropertyChanged += (_, e) =>
        {
            //Once a key is unlocked, the last step's main button reads differently.
            if (e.PropertyName == nameof(KeyEntryViewModel.IsUnlocked))
                OnPropertyChanged(nameof(PrimaryLabel));
        };

        _state = state;
        _demo = demo;
        _queue = queue;
        _startup = startup;
        _hotkey = hotkey;
        _background = background;
        _logger = logger;

        var label = hotkey.ActiveComboLabel;
        // A blank or whitespace label from the hotkey falls back to the default, so HotkeyKeys and
        // QuickSearchHelp always have keys to show.
        HotkeyLabel = string.IsNullOrWhiteSpace(label) ? DefaultHotkeyLabel : label;

        foreach (var folder in recommended)
            AddOption(new OnboardingFolderOption(folder.Name, folder.Path,
                folder.PreChecked, folder.IsCloud, isRecommended: true));

        //Folders already indexed come back when someone goes back to this step, even
        // given up on and reopened. They are authoritative: onboarding reconciles the
        // whole set on continue, so a folder a person no longer wants has to be visibly
        // unchecked here rather than silently kept.
        FoldersLoaded = SeedExistingFoldersAsync();
    }

    /// <summary>The key step's key entry.</summary>
    public KeyEntryViewModel KeyEntry { get; }

    /// <summary>Completes once the folders an earlier start added are listed.</summary>
    internal Task FoldersLoaded { get; }

    public bool HasCloud => CloudFolders.Count > 0;

    /// <summary>How long a note stays up before the search screen opens.</summary>
    internal TimeSpan NoteDwell { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>The shortcut as it would be typed, "Ctrl+Shift+Space".</summary>
    public string HotkeyLabel { get; }

    /// <summary>The same shortcut split into its keys.</summary>
    public IReadOnlyList<string> HotkeyKeys =>
        HotkeyLabel.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>What the shortcut does, in the words a person would use.</summary>
    public string QuickSearchHelp => "Press " + HotkeyLabel + " in any app to ask me.";

    public bool IsWelcomeStep => StepIndex == 0;
    public bool IsFoldersStep => StepIndex == FoldersStep;
    public bool IsShortcutStep => StepIndex == ShortcutStep;
    public bool IsKeyStep => StepIndex == KeyStep;

    /// <summary>Why there is no "Back" on the first screen.</summary>
    public bool CanGoBack => StepIndex > 0 && !IsBusy;

    public bool IsIdle => !IsBusy;

    /// <summary>A sequence of items rather than a count, so the template needs no converter to show which
    /// steps are behind.</summary>
    public IReadOnlyList<OnboardingStepItem> Steps =>
        StepNames.Select((name, i) => new OnboardingStepItem(i, name, i == StepIndex, i < StepIndex)).ToList();

    /// <summary>The heading for each step.</summary>
    public static string Question(int step) => step switch
    {
        0 => "Hi. I am Sybevel. I find your files by what they say.",
        FoldersStep => "Which folders should I look through?",
        ShortcutStep => "Want a shortcut to me?",
        _ => "Do you have a key?",
    };

    /// <summary>The heading with the step number in front.</summary>
    public string QuestionName => $"Step {StepIndex + 1} of {StepCount}. {Question(StepIndex)}";

    /// <summary>Calm choices on the way in, because the first run should not make the
    /// person hunt for approval.</summary>
    [ObservableProperty]
    private bool _installExamples = true;

    [ObservableProperty]
    private bool _quickSearchEnabled = true;

    /// <summary>
    /// A plain field rather than an observable property: StartWithWindows wraps it and raises the
    /// change itself.
    /// </summary>
    private bool _startWithWindowsChoice = true;

    public bool ShowKeyBox { get; } = !BuildFlavor.IsDeveloperBuild;

    public ObservableCollection<OnboardingFolderOption> Folders { get; } = new();
    public ObservableCollection<OnboardingFolderOption> LocalFolders { get; } = new();
    public ObservableCollection<OnboardingFolderOption> CloudFolders { get; } = new();

    /// <summary>Surfaced rather than swallowed, in the footer of the key step.</summary>
    [ObservableProperty]
    private string _statusNote = "";

    [ObservableProperty]
    private string _startError = "";

    [ObservableProperty]
    private string _folderError = "";

    [ObservableProperty]
    private FaceMood _mood;

    private bool _triedEmpty;

    private readonly List<string> _existing = new();

    /// <summary>
    /// The example files alone count as a choice, so a person can finish with no folder ticked.
    /// </summary>
    public bool HasChoice => InstallExamples || Folders.Any(f => f.IsChecked);

    /// <summary>Only worth showing once someone has tried and been blocked; an empty panel under a
    /// question nobody has answered yet would look like an error.</summary>
    public string ChoiceError => IsFoldersStep && _triedEmpty && !HasChoice ? PickOneError : "";

    /// <summary>There is only one place on the screen where a failure can be written.</summary>
    public string FooterMessage =>
        IsFoldersStep ? ChoiceError :
        IsKeyStep ? (StartError.Length > 0 ? StartError : StatusNote) :
        "";

    public bool HasFooterMessage => FooterMessage.Length > 0;

    /// <summary>The primary stays enabled so it can say what is missing when it is pressed;
    /// while the folders step is empty it just looks inactive.</summary>
    public bool PrimaryLooksDisabled => IsFoldersStep && !HasChoice;

    /// <summary>Hidden while the primary looks inactive, while busy, and on the key step
    /// when the key box is offered.</summary>
    public bool ShowEnterHint => !PrimaryLooksDisabled && !IsBusy && (!IsKeyStep || !ShowKeyBox);

    public string PrimaryLabel => StepIndex switch
    {
        0 => "Get started",
        //Not "Start" when there is no key yet.
        KeyStep => KeyEntry.IsUnlocked ? "Start" : "Continue with keyword search",
        _ => "Continue",
    };

    public bool StartWithWindows
    {
        //Only on while quick search is on; the choice itself is kept for when it is.
        get => QuickSearchEnabled && _startWithWindowsChoice;
        set
        {
            // While quick search is off the value is dropped, but the change is still raised so a
            // bound checkbox snaps back to false.
            if (QuickSearchEnabled)
                _startWithWindowsChoice = value;
            OnPropertyChanged();
        }
    }

    public string StartWithWindowsHint => QuickSearchEnabled
        ? "Keeps quick search ready after you sign in."
        : "Needs quick search to be on.";

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task PrimaryAsync()
    {
        if (IsKeyStep) await StartAsync();
        else if (IsFoldersStep && !HasChoice)
        {
            // Only this flag makes ChoiceError show; NotifyChoice clears it once a choice exists.
            _triedEmpty = true;
            React(FaceMood.None);
            NotifyChoice();
        }
        else GoTo(StepIndex + 1);
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back() => GoTo(StepIndex - 1);

    //A dot only takes someone back. Skipping ahead would step past whatever that
    // screen had to say, and on the key step it would step past the one thing that
    // decides whether there is a working search at the other end.
    [RelayCommand(CanExecute = nameof(CanGoToStep))]
    private void GoToStep(int step) => GoTo(step);

    /// <summary>
    /// Only steps strictly behind the current one, and never while busy.
    /// </summary>
    private bool CanGoToStep(int step) => step >= 0 && step < StepIndex && !IsBusy;

    private void GoTo(int step)
    {
        //Two paths reach here: the buttons are gated on these bounds, but the dots' own
        // gate is CanGoToStep and nothing stops a direct call.
        if (step < 0 || step >= StepCount || step == StepIndex) return;

        // Read before StepIndex changes; afterwards both sides would be equal.
        var forward = step > StepIndex;
        StepIndex = step;
        //Only going forward: Back is a person changing their mind, which is not a moment
        // worth an expression, and every visit forward gets one.
        if (forward) React(FaceMood.Found);
    }

    //Back to rest first, so the same mood twice in a row still changes.
    private void React(FaceMood mood)
    {
        // Setting the same value twice raises nothing, so passing through Rest makes a repeated
        // mood count as a change.
        Mood = FaceMood.Rest;
        Mood = mood;
    }

    [RelayCommand]
    private async Task PickFolderAsync()
    {
        FolderError = "";
        try
        {
            // With no main window or storage provider the picker quietly does nothing and no error
            // is shown.
            var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var storage = owner?.StorageProvider;
            if (storage is null) return;

            var pick = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Pick a folder to search",
                AllowMultiple = false,
            });
            // An empty result means the person cancelled.
            if (pick.Count == 0) return;

            // Items with no local path give null and are ignored.
            var path = pick[0].TryGetLocalPath();
            if (!string.IsNullOrEmpty(path)) AddPickedFolder(path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The folder picker failed during onboarding");
            FolderError = PickerFailedError;
        }
    }

    /// <summary>What an earlier, unfinished start added stays checked when someone comes back,
    /// and what they uncheck then is removed when they continue.</summary>
    private async Task SeedExistingFoldersAsync()
    {
        try
        {
            // Resumes on the captured context because AddPickedFolder changes collections the view
            // is bound to.
            foreach (var path in await _state.GetIndexedFoldersAsync().ConfigureAwait(true))
            {
                // Every path is recorded, including the example folder, so IsKept can remove it
                // when examples are switched off.
                _existing.Add(path);
                //The example folder has its own row and its own switch; a second one here
                // would be two ways to say the same thing.
                if (!SamePath(path, _demo.FolderPath)) AddPickedFolder(path);
            }
        }
        catch (Exception ex)
        {
            // On failure, _existing keeps whatever was read before the throw, and the list shows
            // only the recommended folders and those rows.
            _logger.LogWarning(ex, "Could not read the folders an earlier start added");
        }
    }

    /// <summary>
    /// The example folder follows the examples switch; any other folder is kept only while a
    /// checked row has the same path.
    /// </summary>
    private bool IsKept(string path) => SamePath(path, _demo.FolderPath)
        ? InstallExamples
        : Folders.Any(f => f.IsChecked && SamePath(f.Path, path));

    /// <summary>
    /// Case is ignored and one trailing separator is dropped, so "C:\Docs\" and "c:\docs" match.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(
        Path.TrimEndingDirectorySeparator(a),
        Path.TrimEndingDirectorySeparator(b),
        StringComparison.OrdinalIgnoreCase);

    //Internal so a test can exercise the merge without driving the picker dialog.
    internal void AddPickedFolder(string path)
    {
        var existing = Folders.FirstOrDefault(f => SamePath(f.Path, path));
        // Picking a folder that is already listed ticks its row again instead of adding a second
        // row.
        if (existing is not null) { existing.IsChecked = true; return; }

        // A drive root such as "C:\" has no last segment, so its name is empty and the full path
        // becomes the label.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        AddOption(new OnboardingFolderOption(name.Length > 0 ? name : path, path, true, false, false));
    }

    /// <summary>Visibly busy rather than frozen.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Everything that has to happen before "Start" means what it says.
    /// The example copy is the only optional part: turning it off is a real choice,
    /// unlike a worker that fails to start.</summary>
    private async Task StartAsync()
    {
        // Raising IsBusy disables every command through NotifyGates, so a second press cannot
        // start a second run.
        IsBusy = true;
        StatusNote = "";
        StartError = "";

        //Named, because a failure has to say which folder it was.
        var chosen = Folders.Where(f => f.IsChecked).ToList();
        // adding and queuing name the step in progress, so the catch can say which folder failed.
        // Both are reset after their loops, so a later failure falls through to SaveFailedError.
        OnboardingFolderOption? adding = null;
        string? queuing = null;

        try
        {
            //Reconcile the whole set first, so unticking a folder on going back removes it
            // rather than leaving it behind.
            foreach (var path in _existing.Where(p => !IsKept(p)).ToList())
            {
                // Only paths seeded from an earlier start, or saved by a start of this session that
                // then failed, can reach here. A folder unticked before it was ever saved needs no
                // removal.
                await _queue.RemoveFolderAsync(path);
                await _state.RemoveFolderAsync(path);
            }

            //All added before any of them is queued for reading.
            foreach (var folder in chosen)
            {
                adding = folder;
                await _state.AddFolderAsync(folder.Path);
                // Saved now, so unticking it after this start fails removes it on the next one.
                if (!_existing.Any(p => SamePath(p, folder.Path))) _existing.Add(folder.Path);
            }
            adding = null;

            var notes = new List<string>();
            var toRead = new List<string>();

            if (InstallExamples)
            {
                if (await TryInstallExamplesAsync())
                {
                    await _state.AddFolderAsync(_demo.FolderPath);
                    if (!_existing.Any(p => SamePath(p, _demo.FolderPath))) _existing.Add(_demo.FolderPath);
                    toRead.Add(_demo.FolderPath);
                }
                else if (chosen.Count == 0)
                {
                    //With something chosen, asking them to choose something else looks like
                    // the screen forgot what they picked.
                    StartError = ExamplesOnlyFailedError;
                    // Nothing has been queued or marked complete yet, and finally still clears
                    // IsBusy, so pressing Start again reruns the whole sequence.
                    return;
                }
                else
                    notes.Add(DemoFailedNote);
            }

            // The example folder, when installed, is queued before the chosen folders.
            toRead.AddRange(chosen.Select(f => f.Path));

            //Before MarkFirstRun, because the hotkey has to be live by the time this returns the
            // person somewhere.
            await _state.SetBoolSettingAsync("quick_search_enabled", QuickSearchEnabled);
            //Quick search needs the process alive to answer, so running in the background
            // follows it.
            await _state.SetBoolSettingAsync("run_in_background", QuickSearchEnabled);
            await ApplyQuickSearchAsync();

            // StartWithWindows is false whenever quick search is off, so startup is only
            // registered alongside quick search. A failure here becomes a note, not an error.
            if (StartWithWindows && !TryTurnOnStartWithWindows())
                notes.Add(StartupFailedNote);

            //The worker picks the work up in the background; this is where it starts.
            foreach (var path in toRead)
            {
                queuing = path;
                // EnqueueAsync is awaited for each path, so the first failure stops the loop and
                // names that path.
                await _queue.EnqueueAsync(path, EnqueueMode.IndexNew);
            }
            queuing = null;

            // Reached only after every folder is saved and queued; any earlier failure leaves the
            // first run unfinished.
            await _state.MarkFirstRunCompleteAsync();

            // Each note is a full sentence; with both failures the footer shows the two notes one
            // after the other.
            StatusNote = string.Join(" ", notes);

            //Left up long enough to read before the search screen opens.
            if (StatusNote.Length > 0) await Task.Delay(NoteDwell);

            _state.NavigateTo(Screen.Search);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Onboarding start failed");
            // Priority: a failed add names the folder, a failed enqueue names the path, and
            // anything else is a save failure.
            StartError = adding is not null
                ? $"Could not add {adding.Name}. Try again."
                : queuing is not null
                    ? $"Could not start reading {FolderTreeService.NameOf(queuing)}. Try again."
                    : SaveFailedError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>A false here must not stop the folders from being indexed.</summary>
    private async Task<bool> TryInstallExamplesAsync()
    {
        try
        {
            // A throw is treated like a false result, so StartAsync decides in one place whether a
            // failed install blocks the start.
            return await _demo.InstallAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Installing the example files threw");
            return false;
        }
    }

    private async Task ApplyQuickSearchAsync()
    {
        if (QuickSearchEnabled)
        {
            // The saved hotkey setting is used, with "ctrl+shift+space" when none is stored.
            _hotkey.Enable(await _state.GetSettingAsync("quick_search_hotkey", "ctrl+shift+space"));
        }
        else _hotkey.Disable();

        // Background mode follows quick search, matching the run_in_background setting saved just
        // before.
        _background.Apply(QuickSearchEnabled);
    }

    private bool TryTurnOnStartWithWindows()
    {
        try
        {
            _startup.SetEnabled(true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not turn on start with Windows");
            return false;
        }
    }

    /// <summary>One list of checkboxes, two groups in it, so the grouping is only a reading aid.</summary>
    private void AddOption(OnboardingFolderOption option)
    {
        // Subscribing here means ticking or unticking any row refreshes HasChoice and the footer.
        option.PropertyChanged += OnFolderOptionChanged;
        Folders.Add(option);
        (option.IsCloud ? CloudFolders : LocalFolders).Add(option);
        // HasCloud is computed from CloudFolders, so it is raised by hand on every add.
        OnPropertyChanged(nameof(HasCloud));
        NotifyChoice();
    }

    private void OnFolderOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingFolderOption.IsChecked)) NotifyChoice();
    }

    /// <summary>Choosing a folder removes the message you saw: you have answered it.</summary>
    private void NotifyChoice()
    {
        // Only cleared, never set: the blocked-message flag is set only by a press of the primary
        // button.
        if (HasChoice) _triedEmpty = false;
        OnPropertyChanged(nameof(HasChoice));
        OnPropertyChanged(nameof(ChoiceError));
        OnPropertyChanged(nameof(PrimaryLooksDisabled));
        NotifyFooter();
    }

    private void NotifyFooter()
    {
        OnPropertyChanged(nameof(FooterMessage));
        OnPropertyChanged(nameof(HasFooterMessage));
        OnPropertyChanged(nameof(ShowEnterHint));
    }

    private void NotifyGates()
    {
        OnPropertyChanged(nameof(CanGoBack));
        PrimaryCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        GoToStepCommand.NotifyCanExecuteChanged();
    }

    partial void OnStepIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsWelcomeStep));
        OnPropertyChanged(nameof(IsFoldersStep));
        OnPropertyChanged(nameof(IsShortcutStep));
        OnPropertyChanged(nameof(IsKeyStep));
        OnPropertyChanged(nameof(QuestionName));
        OnPropertyChanged(nameof(Steps));
        OnPropertyChanged(nameof(PrimaryLabel));
        // ChoiceError and FooterMessage depend on the current step, so a step change must refresh
        // them too.
        NotifyChoice();
        NotifyGates();
    }

    partial void OnInstallExamplesChanged(bool value)
    {
        NotifyChoice();
    }

    partial void OnQuickSearchEnabledChanged(bool value)
    {
        // StartWithWindows and its hint both read QuickSearchEnabled, so the view needs both
        // raised.
        OnPropertyChanged(nameof(StartWithWindows));
        OnPropertyChanged(nameof(StartWithWindowsHint));
    }

    /// <summary>
    /// CanGoBack, ShowEnterHint and every command gate read IsBusy.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsIdle));
        NotifyFooter();
        NotifyGates();
    }

    partial void OnStatusNoteChanged(string value)
    {
        NotifyFooter();
    }

    partial void OnStartErrorChanged(string value)
    {
        NotifyFooter();
    }
}
