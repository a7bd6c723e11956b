using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Controls;
using Sybevel.App.Services;
using Sybevel.App.Services.QuickSearch;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Sybevel.App.ViewModels;

/// <summary>The General settings group: theme, shortcut, background, startup, reactions.</summary>
public sealed partial class GeneralSettingsViewModel : ObservableObject
{
    internal const string RecorderPrompt = "Press the new keys. Esc cancels.";
    internal const string NeedsSafeCombo = "Use Win, or two of Ctrl, Alt and Shift, with another key.";
    internal const string TurnOnQuickSearch = "Turn on quick search to use a shortcut.";

    private readonly AppStateService _state;
    private readonly ThemeService _theme;
    private readonly IQuickSearchHotkey _hotkey;
    private readonly IStartupRegistration _startup;
    private readonly IBackgroundMode _background;
    private readonly ReactionsPreference _reactions;
    private readonly ILogger<GeneralSettingsViewModel> _logger;
    private bool _loaded;
    private bool _startChoice;
    /// <summary>
    /// Matches the default read in RefreshAsync.
    /// </summary>
    private string _comboId = "ctrl+shift+space";
    private (string Text, bool Warn)? _recorderMessage;
    private bool _registering;
    private int _session;
    private IDisposable? _previewTimer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartWithWindows))]
    [NotifyPropertyChangedFor(nameof(StartWithWindowsOn))]
    [NotifyPropertyChangedFor(nameof(StartWithWindowsHint))]
    [NotifyPropertyChangedFor(nameof(ShortcutMessage))]
    [NotifyPropertyChangedFor(nameof(ShortcutMessageIsWarn))]
    private bool _quickSearchEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartWithWindows))]
    [NotifyPropertyChangedFor(nameof(StartWithWindowsOn))]
    [NotifyPropertyChangedFor(nameof(StartWithWindowsHint))]
    [NotifyPropertyChangedFor(nameof(RunInBackgroundHint))]
    private bool _runInBackground = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChangeButtonText))]
    [NotifyPropertyChangedFor(nameof(ShortcutMessage))]
    [NotifyPropertyChangedFor(nameof(ShortcutMessageIsWarn))]
    private bool _isRecording;

    [ObservableProperty]
    private string _startWithWindowsError = "";

    [ObservableProperty]
    private FaceMood _previewMood;

    private static readonly TimeSpan PreviewBeat = TimeSpan.FromMilliseconds(520);

    /// <summary>Writes that are still running in the background.</summary>
    /// <remarks>Tests wait for these instead of guessing with timeouts.</remarks>
    internal Task PendingWrites { get; private set; } = Task.CompletedTask;

    /// <summary>The last setting write started; the next one waits for it.</summary>
    private Task _lastPersist = Task.CompletedTask;

    public GeneralSettingsViewModel(
        AppStateService state,
        ThemeService theme,
        IQuickSearchHotkey hotkey,
        IStartupRegistration startup,
        IBackgroundMode background,
        ReactionsPreference reactions,
        ILogger<GeneralSettingsViewModel> logger)
    {
        _state = state;
        _theme = theme;
        _hotkey = hotkey;
        _startup = startup;
        _background = background;
        _reactions = reactions;
        _logger = logger;

        // Changed with the window focused, such as the OS switching to dark at sunset.
        _theme.ThemeChanged += (_, _) => NotifyTheme();
        // The handler is posted to the UI thread, so the property-change events always reach the
        // bindings from there.
        _hotkey.StatusChanged += (_, _) => Dispatcher.UIThread.Post(NotifyShortcut);
    }

    public bool ThemeSystem
    {
        get => _theme.Mode == ThemeMode.System;
        set => PickTheme(value, ThemeMode.System);
    }

    public bool ThemeLight
    {
        get => _theme.Mode == ThemeMode.Light;
        set => PickTheme(value, ThemeMode.Light);
    }

    public bool ThemeDark
    {
        get => _theme.Mode == ThemeMode.Dark;
        set => PickTheme(value, ThemeMode.Dark);
    }

    /// <summary>Only a radio that just became checked acts; the one that unchecks says nothing.</summary>
    private void PickTheme(bool picked, ThemeMode mode)
    {
        // Also skips re-saving when the mode is already active.
        if (!picked || _theme.Mode == mode)
        {
            return;
        }

        Track(SetThemeAsync(mode));
    }

    /// <summary>Applies the theme now, and saves it in the background so a locked database cannot freeze the window.</summary>
    internal async Task SetThemeAsync(ThemeMode mode)
    {
        try
        {
            await _theme.SetModeAsync(mode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the theme choice");
        }

        // Runs after a failed save too, so the radios always mirror the service's current mode.
        NotifyTheme();
    }

    private void NotifyTheme()
    {
        OnPropertyChanged(nameof(ThemeSystem));
        OnPropertyChanged(nameof(ThemeLight));
        OnPropertyChanged(nameof(ThemeDark));
    }

    /// <summary>The keys of the chosen shortcut, for the key badges.</summary>
    public IReadOnlyList<string> ShortcutKeys => HotkeyPresets.Find(_comboId).Keys;

    /// <summary>The button becomes Cancel while keys are being recorded.</summary>
    public string ChangeButtonText => IsRecording ? "Cancel" : "Change";

    /// <summary>The one line under the shortcut: recording, the working hotkey, or what is wrong.</summary>
    public string ShortcutMessage => ShortcutLine().Text;

    public bool ShortcutMessageIsWarn => ShortcutLine().Warn;

    private (string Text, bool Warn) ShortcutLine()
    {
        // A recorder message outranks everything else, including a registration problem reported
        // by the hotkey service.
        if (_recorderMessage is { } message)
        {
            return message;
        }

        if (IsRecording)
        {
            return (RecorderPrompt, false);
        }

        if (!QuickSearchEnabled)
        {
            return (TurnOnQuickSearch, false);
        }

        var problem = _hotkey.Problem;
        // Both a null problem and an empty one mean nothing is wrong.
        if (problem is { Length: > 0 })
        {
            return (problem, true);
        }

        // Shows the combo the OS actually holds when one is registered, otherwise the chosen
        // preset.
        var label = _hotkey.IsRegistered ? _hotkey.ActiveComboLabel : HotkeyPresets.Find(_comboId).Label;
        return ($"Press {label} in any app.", false);
    }

    [RelayCommand]
    private void ToggleRecording()
    {
        if (IsRecording)
        {
            CancelRecording();
            return;
        }

        if (!QuickSearchEnabled)
        {
            return;
        }

        _recorderMessage = null;
        // The counter only ever gets compared for equality, so letting it wrap past int.MaxValue
        // is harmless.
        _session = unchecked(_session + 1);
        IsRecording = true;

        // The global shortcut steps aside, so the recorder keeps every key press.
        _hotkey.Disable();
    }

    /// <summary>Drops the recorder and puts the saved shortcut back. Rapid Esc can fire this twice.</summary>
    public void CancelRecording()
    {
        if (!IsRecording)
        {
            return;
        }

        _recorderMessage = null;
        IsRecording = false;
        if (QuickSearchEnabled)
        {
            // Recording called Disable, so this restores the saved combo, but only while quick
            // search is on.
            _hotkey.Enable(_comboId);
        }
    }

    /// <summary>Receives the key-down the window itself sees while the recorder is open.</summary>
    public async Task RecordKeyAsync(Key key, KeyModifiers modifiers)
    {
        if (!IsRecording)
        {
            return;
        }

        // Only a bare Esc cancels. Shift+Esc and similar go on to be judged as a combo.
        if (key == Key.Escape && modifiers == KeyModifiers.None)
        {
            CancelRecording();
            return;
        }

        // While the OS is still answering, further keys are dropped rather than queued. A lone
        // modifier is also skipped, because the combo is only known once a non-modifier key
        // arrives.
        if (_registering || HotkeyCombo.IsModifierKey(key))
        {
            return;
        }

        // Rapid keys each start a registration; a second one reads the current combo as taken.
        var current = HotkeyPresets.Find(_comboId).Label;
        var combo = HotkeyCombo.FromKey(key, modifiers);
        if (combo is null)
        {
            SetRecorderMessage($"That key cannot open quick search. Press other keys, or Esc to keep {current}.", warn: true);
            return;
        }

        if (combo.IsReservedBySystem)
        {
            SetRecorderMessage($"{combo.Label} belongs to Windows. Press other keys, or Esc to keep {current}.", warn: true);
            return;
        }

        if (!combo.IsSafeAsGlobal)
        {
            SetRecorderMessage(NeedsSafeCombo, warn: true);
            return;
        }

        _registering = true;
        // Taken before the await and checked after it. If Esc or another start of recording
        // happens meanwhile, the number no longer matches and the late answer is dropped.
        var session = _session;
        bool bound;
        try
        {
            bound = await _hotkey.TryRegisterExactAsync(combo.Id);
        }
        finally
        {
            // Cleared in finally so a throwing registration cannot leave the recorder ignoring
            // every later key.
            _registering = false;
        }

        // Esc, the button, or a second key may have ended or replaced this recording while the OS answered.
        if (!IsRecording || session != _session)
        {
            return;
        }

        if (!bound)
        {
            SetRecorderMessage($"{combo.Label} is used by another app. Press other keys, or Esc to keep {current}.", warn: true);
            return;
        }

        // The saved id changes only after the OS accepted the exact combo, so a refused combo
        // never replaces the working one.
        _comboId = combo.Id;

        // Saved off the UI thread, so a locked database cannot keep the recorder open.
        Persist(() => _state.SetSettingAsync("quick_search_hotkey", combo.Id), "quick_search_hotkey");

        // Set before IsRecording turns false, because that change is what notifies
        // ShortcutMessage. The "Done" line is then read at that moment.
        _recorderMessage = ($"Done. Press {combo.Label} in any app.", false);
        IsRecording = false;
        // ShortcutKeys is not tied to IsRecording, so it needs its own notification.
        OnPropertyChanged(nameof(ShortcutKeys));
    }

    private void SetRecorderMessage(string text, bool warn)
    {
        _recorderMessage = (text, warn);
        NotifyShortcut();
    }

    private void NotifyShortcut()
    {
        OnPropertyChanged(nameof(ShortcutMessage));
        OnPropertyChanged(nameof(ShortcutMessageIsWarn));
    }

    public string RunInBackgroundHint => RunInBackground
        ? "On from the start, so quick search is always ready. Quit from the Sybevel icon near the clock."
        : "Closing the window quits Sybevel.";

    // --- Start with Windows ----------------------------------------------------------------

    /// <summary>Off once both the shortcut and the background are off, because a startup entry with nothing to do is just noise.</summary>
    public bool CanStartWithWindows => QuickSearchEnabled || RunInBackground;

    /// <summary>The value the checkbox shows: it keeps the user's choice while hidden.</summary>
    public bool StartWithWindowsOn
    {
        // Reads as false while unavailable, but _startChoice is kept for when the option returns.
        get => CanStartWithWindows && _startChoice;
        set
        {
            // Ignored while unavailable, so the hidden choice cannot be changed through the
            // checkbox.
            if (!CanStartWithWindows || value == _startChoice)
            {
                return;
            }

            _startChoice = value;
            // The switch takes the new value first, so the one raised after a refused change
            // differs from what it holds and sends it back off.
            OnPropertyChanged(nameof(StartWithWindowsOn));
            ApplyStartWithWindows();
            OnPropertyChanged(nameof(StartWithWindowsOn));
        }
    }

    public string StartWithWindowsHint
    {
        get
        {
            if (!CanStartWithWindows)
            {
                return "Needs quick search or keep running. Turn one of them on first.";
            }

            return QuickSearchEnabled
                ? "Sybevel is ready again after every restart."
                : "Starts Sybevel near the clock after you sign in.";
        }
    }

    partial void OnQuickSearchEnabledChanged(bool value)
    {
        // Before the first RefreshAsync, property changes only update the screen.
        if (!_loaded)
        {
            return;
        }

        // No error from before can follow the user into the state it had nothing to do with.
        _recorderMessage = null;

        if (!value)
        {
            // The flag is already false here, so CancelRecording does not re-enable the hotkey.
            CancelRecording();
        }

        Persist(() => _state.SetBoolSettingAsync("quick_search_enabled", value), "quick_search_enabled");

        // The service only registers while the process is staying, so this settings screen
        // does not need to know whether the user is still in Windows.
        if (value)
        {
            _hotkey.Enable(_comboId);
        }
        else
        {
            _hotkey.Disable();
        }

        // Turning quick search on or off changes CanStartWithWindows, so the startup entry is
        // re-checked.
        ApplyStartWithWindows();
    }

    partial void OnRunInBackgroundChanged(bool value)
    {
        if (!_loaded)
        {
            return;
        }

        Persist(() => _state.SetBoolSettingAsync("run_in_background", value), "run_in_background");

        // The registrations only need the process to stay for the app's whole lifetime.
        _background.Apply(value);

        ApplyStartWithWindows();
    }

    private void ApplyStartWithWindows()
    {
        if (!_loaded)
        {
            return;
        }

        var on = _startChoice && CanStartWithWindows;
        try
        {
            // The startup entry is written only when it differs from the wanted state. A failed
            // read counts as off.
            if (ReadStartWithWindows() != on)
            {
                _startup.SetEnabled(on);
            }

            StartWithWindowsError = "";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to change Start with Windows");
            // Only while the option is available is the choice re-synced with what the OS holds.
            // While unavailable, the user's stored wish is kept.
            if (CanStartWithWindows)
            {
                _startChoice = ReadStartWithWindows();
            }
            // The message follows the direction that was attempted, not the outcome.
            StartWithWindowsError = on
                ? "Could not turn on Start with Windows. This PC may not allow startup apps."
                : "Could not turn off Start with Windows. Try again, or turn Sybevel off in Windows startup apps.";
        }

        // Copied into a local so the background write saves this value even if the field changes
        // before it runs.
        var choice = _startChoice;
        Persist(() => _state.SetBoolSettingAsync("start_with_windows", choice), "start_with_windows");

        // The checkbox gives back what the registry really holds.
        OnPropertyChanged(nameof(StartWithWindowsOn));
    }

    private bool ReadStartWithWindows()
    {
        try
        {
            return _startup.IsEnabled;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the Start with Windows entry");
            return false;
        }
    }

    // --- Reactions -------------------------------------------------------------------------

    public bool ReactionsOn
    {
        get => CompanionFace.DefaultReactions == ReactionLevel.On;
        set => PickReactions(value, ReactionLevel.On);
    }

    public bool ReactionsCalm
    {
        get => CompanionFace.DefaultReactions == ReactionLevel.Calm;
        set => PickReactions(value, ReactionLevel.Calm);
    }

    public bool ReactionsOff
    {
        get => CompanionFace.DefaultReactions == ReactionLevel.Off;
        set => PickReactions(value, ReactionLevel.Off);
    }

    private void PickReactions(bool picked, ReactionLevel level)
    {
        if (!picked || CompanionFace.DefaultReactions == level)
        {
            return;
        }

        Track(_reactions.SetAsync(level));
        OnPropertyChanged(nameof(ReactionsOn));
        OnPropertyChanged(nameof(ReactionsCalm));
        OnPropertyChanged(nameof(ReactionsOff));
    }

    [RelayCommand]
    private void Preview()
    {
        // Pressing again restarts the beat instead of letting an older timer flip the mood early.
        _previewTimer?.Dispose();
        PreviewMood = FaceMood.Look;
        _previewTimer = DispatcherTimer.RunOnce(() => PreviewMood = FaceMood.Found, PreviewBeat);
    }

    // --- Loading and saving ----------------------------------------------------------------

    /// <summary>Reads what is saved and what the OS holds.</summary>
    /// <remarks>
    /// Records only when the user actually asked, so opening this tab never writes the databases.
    /// </remarks>
    public async Task RefreshAsync()
    {
        // Each read runs off the UI thread. ConfigureAwait(true) returns here so the property sets
        // below happen on the UI thread.
        var quickSearch = await Task.Run(() => _state.GetBoolSettingAsync("quick_search_enabled", true)).ConfigureAwait(true);
        var comboId = await Task.Run(() => _state.GetSettingAsync("quick_search_hotkey", "ctrl+shift+space")).ConfigureAwait(true);
        var background = await Task.Run(() => _state.GetBoolSettingAsync("run_in_background", true)).ConfigureAwait(true);
        var startWithWindows = await Task.Run(() => _state.GetSettingAsync("start_with_windows", "")).ConfigureAwait(true);

        // Off while every flag is read, so the guard above gets nothing.
        _loaded = false;
        // With _loaded false, the change hooks return early. Loading therefore neither writes the
        // settings back nor enables or disables the hotkey.
        QuickSearchEnabled = quickSearch;
        RunInBackground = background;
        _comboId = HotkeyPresets.Find(comboId).Id;
        // Must come after both flags are set, since CanStartWithWindows reads them. Examples:
        // (registry on, any, any) gives true. (off, unavailable, "True") gives true. (off,
        // available, "True") gives false. An unparsable stored value counts as false.
        _startChoice = StartChoiceFrom(ReadStartWithWindows(), CanStartWithWindows, startWithWindows);
        StartWithWindowsError = "";
        _loaded = true;

        OnPropertyChanged(nameof(ShortcutKeys));
        OnPropertyChanged(nameof(StartWithWindowsOn));
        NotifyShortcut();
        NotifyTheme();
        OnPropertyChanged(nameof(ReactionsOn));
        OnPropertyChanged(nameof(ReactionsCalm));
        OnPropertyChanged(nameof(ReactionsOff));
    }

    /// <summary>The choice behind the checkbox, whatever the screen is showing now.</summary>
    /// <remarks>
    /// An enabled entry is the user's wish. While the option is unavailable, the stored choice is kept.
    /// </remarks>
    internal static bool StartChoiceFrom(bool registryOn, bool available, string stored) =>
        registryOn || (!available && bool.TryParse(stored, out var wanted) && wanted);

    /// <summary>Forgets anything half done, so the screen opens the way it usually does.</summary>
    public void Reset()
    {
        CancelRecording();
        // CancelRecording clears the message only while recording. This also clears a leftover
        // "Done" or warning line.
        _recorderMessage = null;
        NotifyShortcut();
    }

    /// <summary>Writes off the UI thread, each after the one before, so the last change is the one
    /// stored. The screen already shows the new value.</summary>
    private void Persist(Func<Task> write, string key)
    {
        var earlier = _lastPersist;
        Track(_lastPersist = Task.Run(async () =>
        {
            try
            {
                // Errors are logged and swallowed, so these tasks never fault PendingWrites, nor
                // the write that waits on them.
                await earlier.ConfigureAwait(false);
                await write().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist setting {Key}", key);
            }
        }));
    }

    private void Track(Task write) =>
        PendingWrites = PendingWrites.IsCompleted ? write : Task.WhenAll(PendingWrites, write);
}
