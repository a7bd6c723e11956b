using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sybevel.App.Services;
using Sybevel.App.Services.Licensing;

namespace Sybevel.App.ViewModels;

// Settings has its own groups and an ESC under every drawer. Nothing here is
// shared with the Quick Search overlay apart from the AppStateService, so
// closing or switching the group never touches the overlay's query or state.
public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly AppStateService _state;
    private SettingsFocus? _pendingFocus;

    // The groups in order. The update and license rows come and go;
    // Folders, General and Help always have a row.
    private readonly SettingsNavItem _update = new(
        SettingsSection.Update,
        "Update ready")
    { Description = "A new version of Sybevel is ready to install." };
    private readonly SettingsNavItem _license = new(
        SettingsSection.License, "Your trial");
    private readonly SettingsNavItem _folders = new(
        SettingsSection.Folders, "Folders")
    { Description = "Sybevel searches these folders and notices changes on its own." };
    private readonly SettingsNavItem _general = new(
        SettingsSection.General, "Look and opening")
    { Description = "Colours, Sybevel's face and quick search." };
    private readonly SettingsNavItem _help = new(
        SettingsSection.Help, "Help");

    /// <summary>
    /// Every property derived from Current must be listed here, or its bindings go stale when the
    /// group changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentItem))]
    [NotifyPropertyChangedFor(nameof(CurrentContent))]
    [NotifyPropertyChangedFor(nameof(IsFoldersCurrent))]
    private SettingsSection _current = SettingsSection.Folders;

    // Raised when the section asks for the drawer to take focus, so the
    // Settings page can move focus there and read it aloud.
    public event EventHandler? FocusRequested;

    public SettingsViewModel(
        AppStateService state,
        GeneralSettingsViewModel general,
        FoldersSettingsViewModel folders,
        ActivationViewModel license,
        AboutSettingsViewModel about,
        AdvancedSettingsViewModel advanced,
        FeedbackViewModel feedback)
    {
        _state = state;
        General = general;
        Folders = folders;
        License = license;
        About = about;
        Advanced = advanced;
        Help = new HelpSettingsViewModel(about, advanced, license, feedback);
        // This is the order the rows appear in. Every value Current can take needs a row here, or
        // CurrentItem's First throws.
        Sections = new[] { _update, _license, _folders, _general, _help };

        // The nav rows mirror what the drawers say, so a status change made
        // anywhere (a new folder, licensing, a new update) shows up here too.
        General.PropertyChanged += OnPartChanged;
        Folders.PropertyChanged += OnPartChanged;
        License.PropertyChanged += OnPartChanged;
        // Updates reads About.Updates, so About must be assigned before this line.
        Updates.PropertyChanged += OnPartChanged;
        // This runs before Current is set. _update starts visible, so without it DefaultSection
        // would always pick Update.
        UpdateNav();

        // The setter skips OnCurrentChanged when the value stays the same, so
        // it runs here once to mark the starting row.
        Current = DefaultSection;
        OnCurrentChanged(Current);

        // The screen handler is attached last, so it never sees a half-built object.
        _state.ScreenChanged += OnScreenChanged;
    }

    public GeneralSettingsViewModel General { get; }

    public FoldersSettingsViewModel Folders { get; }

    public ActivationViewModel License { get; }

    public AboutSettingsViewModel About { get; }

    public AdvancedSettingsViewModel Advanced { get; }

    public HelpSettingsViewModel Help { get; }

    public UpdatesSettingsViewModel Updates => About.Updates;

    public IReadOnlyList<SettingsNavItem> Sections { get; }

    // True on Folders. A property rather than a comparison in the view, so
    // bindings are notified whenever Current changes.
    public bool IsFoldersCurrent => Current == SettingsSection.Folders;

    // The highlighted row, kept apart from Current so that a group that
    // takes itself away never leaves the navigation without a highlight.
    public SettingsNavItem CurrentItem =>
        Sections.First(s => s.Section == Current);

    /// <summary>
    /// Any value without an arm falls back to Folders.
    /// </summary>
    public object CurrentContent => Current switch
    {
        SettingsSection.Folders => Folders,
        SettingsSection.General => General,
        SettingsSection.License => License,
        SettingsSection.Help => Help,
        SettingsSection.Update => Updates,
        _ => Folders,
    };

    // Marks the row of the group on screen.
    partial void OnCurrentChanged(SettingsSection value)
    {
        foreach (SettingsNavItem item in Sections)
        {
            item.IsCurrent = item.Section == value;
        }
    }

    [RelayCommand]
    private void ShowSection(SettingsSection section)
    {
        // Leftovers from the old group are cleared before switching: open confirms, a shortcut
        // still recording, and the skipped-list flag.
        CloseConfirms();
        General.CancelRecording();
        Folders.IsSkippedListFlagged = false;
        Current = section;
        RequestFocus(SettingsFocus.Heading);
    }

    // The back button and ESC both land here. It hands control back to the
    // Quick Search overlay without touching its query or suggestions.
    [RelayCommand]
    private void Back() => _state.NavigateTo(Screen.Search);

    // The group a fresh visit to Settings opens on: the update when one is
    // offered, Folders otherwise.
    private SettingsSection DefaultSection =>
        _update.IsVisible ? SettingsSection.Update : SettingsSection.Folders;

    // Opens Settings, already on the group that was asked for and with its
    // heading asked to take focus once the page is there.
    public void Open(SettingsSection section) => Open(section, SettingsFocus.Heading);

    // Opens the folder list with the skipped folders flagged and focused.
    public void OpenSkippedList()
    {
        Open(SettingsSection.Folders, SettingsFocus.SkippedList);
    }

    private void Open(SettingsSection section, SettingsFocus focus)
    {
        // On screen, ShowSection clears the flag and asks for heading focus. Off screen, the reset
        // in OnScreenChanged has already done that when the page was left.
        if (_state.CurrentScreen == Screen.Settings)
        {
            ShowSection(section);
        }
        else
        {
            Current = section;
        }

        // This runs after ShowSection, so the asked-for flag and focus overwrite the ones
        // ShowSection set.
        Folders.IsSkippedListFlagged = focus == SettingsFocus.SkippedList;
        RequestFocus(focus);
        // Navigation comes last so the page finds Current and the pending focus already in place.
        // OnScreenChanged returns early for Settings, so it keeps them.
        _state.NavigateTo(Screen.Settings);
    }

    // Called by the view on ESC. Returns true when ESC only closed a
    // confirm row, so the view can swallow it instead of also switching
    // the overlay away.
    public bool HandleEscape()
    {
        return CloseConfirms();
    }

    private bool CloseConfirms()
    {
        // Both calls always run: || would stop at the first one that closed
        // and skip the other, and each one needs to let go of whatever it
        // still holds.
        bool folderConfirm = Folders.CloseConfirms();
        bool advancedConfirm = Advanced.CloseConfirms();
        return folderConfirm | advancedConfirm;
    }

    // Each load reports into its own surface, nothing to combine.
    public async Task RefreshAsync()
    {
        // The loads run one after another. A throw stops the ones after it. Each resumes on the
        // captured context because they update bound properties.
        await General.RefreshAsync().ConfigureAwait(true);
        await Folders.RefreshSkippedAsync().ConfigureAwait(true);
        await License.RefreshAsync().ConfigureAwait(true);
        await Advanced.RefreshAsync().ConfigureAwait(true);
        await Updates.RefreshAsync().ConfigureAwait(true);
    }

    private void RequestFocus(SettingsFocus focus)
    {
        _pendingFocus = focus;
        // The request stays in _pendingFocus until TakePendingFocus reads it, even if no page is
        // listening yet.
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    // Read once by the view when the heading has been brought into its
    // live scope, so the focus request does not run a second time if the
    // page is left and opened again on the same group.
    public SettingsFocus? TakePendingFocus()
    {
        SettingsFocus? focus = _pendingFocus;
        _pendingFocus = null;
        return focus;
    }

    // The nav mirrors what each drawer says, so it is recomputed whenever
    // any of them reports a change.
    private void OnPartChanged(object? sender, PropertyChangedEventArgs e) => UpdateNav();

    private void UpdateNav()
    {
        // This is captured before the update, so only a hidden-to-shown change counts as a new
        // offer below.
        bool wasUpdateVisible = _update.IsVisible;
        _update.IsVisible = Updates.HasOffer;
        _update.Status = Updates.OfferText;
        _update.HasDot = Updates.HasUpdate;

        var snapshot = License.Snapshot;
        // The trial row never shows in developer builds or once the licence is Pro.
        _license.IsVisible = !BuildFlavor.IsDeveloperBuild && !License.IsPro;
        _license.Title = LicenseLabels.SectionTitle(snapshot);
        _license.Status = LicenseLabels.SectionStatus(snapshot);

        // The count covers local and cloud rows together.
        _folders.Status = FoldersStatus(
            Folders.LocalRows.Concat(Folders.CloudRows).ToList(), Folders.IsEmpty);
        _general.Status = General.QuickSearchEnabled ? "Quick search on" : "Quick search off";

        // "Sybevel 2.1" becomes "Version 2.1".
        _help.Status = Updates.HasUpdate
            ? "Update ready"
            : About.VersionText.Replace("Sybevel ", "Version ", StringComparison.Ordinal);
        _help.HasDot = Updates.HasUpdate;
        _help.Description = License.IsPro
            ? About.VersionText + ", unlocked on this PC. Nothing you search leaves this PC."
            : About.VersionText + ". Nothing you search leaves this PC.";

        // A group that hides itself while it is current hands over to
        // Folders. A newly offered update becomes the current group, unless
        // the settings screen is already showing.
        if (!CurrentItem.IsVisible)
        {
            Current = SettingsSection.Folders;
        }
        else if (!wasUpdateVisible
            && _update.IsVisible
            && _state.CurrentScreen != Screen.Settings)
        {
            Current = SettingsSection.Update;
        }
    }

    // "2 folders", with what needs attention after a comma. Busier wording
    // (reading, a failure, paused) outranks the plain count, because that is
    // what someone glancing at the row needs to know. With no rows it says
    // "No folders yet" when the list is empty, and nothing otherwise.
    internal static string FoldersStatus(
        IReadOnlyList<FolderRowViewModel> rows, bool isEmpty)
    {
        // Zero rows with isEmpty false gives an empty status, so the row shows no value.
        if (rows.Count == 0)
        {
            return isEmpty ? "No folders yet" : "";
        }

        string count = rows.Count == 1 ? "1 folder" : $"{rows.Count} folders";
        int reading = rows.Count(r => r.IsBusy);
        int damaged = rows.Count(r => r.IsFailed);
        // Reading wins over failures. Three rows, one busy and one failed, give "3 folders,
        // reading 1".
        if (reading > 0)
        {
            return $"{count}, reading {reading}";
        }

        if (damaged > 0)
        {
            return count + (damaged == 1 ? ", 1 has a problem" : $", {damaged} have a problem");
        }

        if (rows.Any(r => r.IsPaused))
        {
            return count + ", paused";
        }

        return $"{count}, up to date";
    }

    private void OnScreenChanged(object? sender, Screen screen)
    {
        // Arriving at Settings must not reset anything, or the group and focus set by Open would
        // be lost.
        if (screen == Screen.Settings)
        {
            return;
        }

        // Leaving the settings screen puts every group back where a fresh
        // visit starts: on the default group, collapsed, with no
        // half-finished answer sitting in it.
        CloseConfirms();
        General.Reset();
        License.HideKey();
        Folders.IsSkippedListFlagged = false;
        Current = DefaultSection;
        // Cleared so a request that was never taken does not fire on the next visit.
        _pendingFocus = null;
    }

    public void Dispose()
    {
        // These detach every handler attached in the constructor. Of the parts, only Folders is
        // disposed here.
        _state.ScreenChanged -= OnScreenChanged;
        General.PropertyChanged -= OnPartChanged;
        Folders.PropertyChanged -= OnPartChanged;
        License.PropertyChanged -= OnPartChanged;
        Updates.PropertyChanged -= OnPartChanged;
        Folders.Dispose();
    }
}
