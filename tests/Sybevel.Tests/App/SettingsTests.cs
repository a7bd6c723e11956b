/*
 * Exercises the Settings page and its sections, built from Program's container. The tests cover
 * opening the skipped list from elsewhere, the shortcut recorder's messages, the Start with
 * Windows switch, folder removal and index deletion behind inline confirms, and the key and PC id
 * copy buttons. Services gives each test its own database in a fresh sandbox. The key and About
 * tests instead build their view models by hand, using a local key server, a test clock and a fake
 * PC, and capture copied text through a callback. Tests whose settings write in the background
 * await PendingWrites before they end.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Sybevel.App;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.App.ViewModels;
using Sybevel.App.Views;
using Sybevel.App.Views.Settings;
using Sybevel.Engine;
using Sybevel.Engine.Licensing;
using Sybevel.Tests.Engine;

namespace Sybevel.Tests.App;

/// <summary>The Settings page and its groups, as Program wires them, on a temp data folder.</summary>
[Collection(nameof(AppPaths))]
public class SettingsTests
{
    /// <summary>
    /// Returns a container whose store already has its schema under a new temp folder. The sandbox
    /// variable is unset afterwards so it does not carry over into other tests.
    /// </summary>
    private static IServiceProvider Services()
    {
        Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, Directory.CreateTempSubdirectory("sybevel-settings-").FullName);
        try
        {
            var provider = Program.BuildServices();
            // The store takes its path now, while the sandbox is set.
            provider.GetRequiredService<Sybevel.Engine.Storage.ISqliteStore>().EnsureSchemaUpToDateAsync().GetAwaiter().GetResult();
            return provider;
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, null);
        }
    }

    [AvaloniaFact]
    public async Task The_skipped_list_opened_from_elsewhere_lands_flagged_and_focused_and_back_resets_it()
    {
        var sp = Services();
        var state = sp.GetRequiredService<AppStateService>();
        var settings = sp.GetRequiredService<SettingsViewModel>();
        state.NavigateTo(Screen.Search);

        // The page starts on General, which shows that OpenSkippedList switches the section to
        // Folders by itself.
        settings.ShowSectionCommand.Execute(SettingsSection.General);
        settings.OpenSkippedList();
        // The page the main window shows for Settings, short enough that the list is below the fold.
        var view = new SettingsView { DataContext = settings };
        var window = new Window { Content = view, Width = 900, Height = 240 };
        window.Show();
        // Focus moves only after layout, so the loop polls up to 200 times, 10 ms apart (about two
        // seconds), until the skipped heading has focus.
        Control? Focused() => window.FocusManager?.GetFocusedElement() as Control;
        for (var i = 0; i < 200 && Focused()?.Name != "SkippedHeading"; i++)
        {
            await Task.Delay(10);
        }

        Assert.Equal(Screen.Settings, state.CurrentScreen);
        Assert.Same(settings.Folders, settings.CurrentContent);
        Assert.True(settings.Folders.IsSkippedListFlagged);
        Assert.Equal("SkippedHeading", Focused()?.Name);
        // A positive vertical offset shows the page scrolled the heading into view from below the
        // fold.
        Assert.True(view.FindControl<ScrollViewer>("Scroller")!.Offset.Y > 0);
        Assert.Equal("Quick search on", settings.Sections.Single(s => s.Section == SettingsSection.General).Status);

        // Leaving for another section clears the flag, and the focus left pending for the next
        // section is its heading.
        settings.ShowSectionCommand.Execute(SettingsSection.Help);
        Assert.False(settings.Folders.IsSkippedListFlagged);
        Assert.Equal(SettingsFocus.Heading, settings.TakePendingFocus());

        // Back returns to the screen shown before Settings, and Current stays on Folders.
        settings.BackCommand.Execute(null);
        Assert.Equal(Screen.Search, state.CurrentScreen);
        Assert.Equal(SettingsSection.Folders, settings.Current);
    }

    [AvaloniaFact]
    public async Task The_shortcut_recorder_explains_unsafe_reserved_and_taken_keys_and_Esc_keeps_the_old_one()
    {
        var general = Services().GetRequiredService<GeneralSettingsViewModel>();
        await general.RefreshAsync();

        // Recording turns the button text into Cancel. The keys that follow each set a message but
        // leave the shortcut as it was.
        general.ToggleRecordingCommand.Execute(null);
        Assert.Equal("Cancel", general.ChangeButtonText);
        // Shift alone is not a safe combination, Win+L is reserved, and Ctrl+Shift+Enter is
        // refused as a key.
        await general.RecordKeyAsync(Key.K, KeyModifiers.Shift);
        Assert.Equal(GeneralSettingsViewModel.NeedsSafeCombo, general.ShortcutMessage);
        await general.RecordKeyAsync(Key.L, KeyModifiers.Meta);
        Assert.StartsWith("Win+L belongs to Windows.", general.ShortcutMessage);
        await general.RecordKeyAsync(Key.Enter, KeyModifiers.Control | KeyModifiers.Shift);
        Assert.StartsWith("That key cannot open quick search.", general.ShortcutMessage);
        // Off Windows the system takes no shortcut, so every safe one reads as taken.
        await general.RecordKeyAsync(Key.K, KeyModifiers.Control | KeyModifiers.Alt);
        Assert.Equal("Ctrl+Alt+K is used by another app. Press other keys, or Esc to keep Ctrl+Shift+Space.", general.ShortcutMessage);
        Assert.True(general.ShortcutMessageIsWarn);

        // Esc stops recording and keeps the earlier Ctrl+Shift+Space.
        await general.RecordKeyAsync(Key.Escape, KeyModifiers.None);
        Assert.False(general.IsRecording);
        Assert.Equal(["Ctrl", "Shift", "Space"], general.ShortcutKeys);

        // With quick search off there is nothing to record.
        general.QuickSearchEnabled = false;
        general.ToggleRecordingCommand.Execute(null);
        Assert.False(general.IsRecording);
        Assert.Equal(GeneralSettingsViewModel.TurnOnQuickSearch, general.ShortcutMessage);
        // Turning quick search off starts a write, which is awaited so it finishes before the test
        // ends.
        await general.PendingWrites;
    }

    [AvaloniaFact]
    public async Task Start_with_Windows_says_it_failed_here_and_the_switch_goes_back_off()
    {
        var general = Services().GetRequiredService<GeneralSettingsViewModel>();
        await general.RefreshAsync();
        var window = new Window { Content = new GeneralSection { DataContext = general } };
        window.Show();
        // The switch is found by its automation name among the window's check boxes.
        var toggle = window.GetVisualDescendants().OfType<CheckBox>()
            .Single(c => Avalonia.Automation.AutomationProperties.GetName(c) == "Start with Windows");

        // As a click does it.
        toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        // Running the queued jobs lets the change reach the view model and its attempt fail before
        // the assertions run.
        Dispatcher.UIThread.RunJobs();

        // Turning the switch on fails in this environment, so the error text is set and both the
        // view model and the check box go back to off.
        Assert.Equal("Could not turn on Start with Windows. This PC may not allow startup apps.", general.StartWithWindowsError);
        Assert.False(general.StartWithWindowsOn);
        Assert.False(toggle.IsChecked);
        await general.PendingWrites;
    }

    [AvaloniaFact]
    public async Task A_folder_is_removed_only_after_its_inline_confirm()
    {
        var sp = Services();
        var state = sp.GetRequiredService<AppStateService>();
        var settings = sp.GetRequiredService<SettingsViewModel>();
        var folder = Directory.CreateTempSubdirectory("sybevel-folder-").FullName;
        await state.AddFolderAsync(folder);
        await sp.GetRequiredService<FolderTreeService>().RefreshAsync();
        // Running the queued jobs lets the refreshed tree reach the Folders rows.
        Dispatcher.UIThread.RunJobs();

        var row = Assert.Single(settings.Folders.LocalRows);
        // BeginRemove only opens the row's confirm; nothing is removed until ConfirmCommand runs.
        settings.Folders.BeginRemoveCommand.Execute(row);
        Assert.True(row.RemoveConfirm.IsOpen);
        // Esc only closes the question.
        Assert.True(settings.HandleEscape());
        Assert.False(row.RemoveConfirm.IsOpen);
        Assert.Single(await state.GetIndexedFoldersAsync());

        settings.Folders.BeginRemoveCommand.Execute(row);
        await row.RemoveConfirm.ConfirmCommand.ExecuteAsync(null);

        Assert.Empty(await state.GetIndexedFoldersAsync());
        // Removing a folder takes it off the indexed list but leaves the folder on disk.
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public async Task The_key_page_hides_the_key_until_asked_and_copies_it_whole()
    {
        // A fixed start time feeds both the clock and the token's validity, which runs for 3650
        // days from it.
        var start = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        using var server = new KeyServer();
        var clock = new TestClock(start);
        // The server signs a paid token for the key and device sent in the activate request; any
        // other path gets 404.
        server.Answer = (path, body) => path == "activate"
            ? (200, new { token = server.Sign((string)body["key"]!, "paid", (string)body["device"]!, start, start.AddDays(3650), "c1") })
            : (404, new JsonObject());
        var (license, state) = KeyServer.Licensing(server.Url, new MemoryLicenseStore(), new TestPc("PC-1", "c1"), clock, server.Verifier());
        // The same entry and state are given to the page, so activating through the entry changes
        // what the page reads.
        var entry = new KeyEntryViewModel(license, state, _ => true, NullLogger<KeyEntryViewModel>.Instance);
        string? copied = null;
        var page = new ActivationViewModel(state, entry, post => post(), text => { copied = text; return Task.CompletedTask; },
            NullLogger<ActivationViewModel>.Instance);
        var key = LicensingTests.Key("ABCDE12345FGHJK6789");
        Assert.False(page.HasKey);

        entry.LicenseKey = key;
        await entry.ActivateCommand.ExecuteAsync(null);
        await page.RefreshAsync();

        Assert.True(page.IsPro);
        // By default the key shows its prefix and its groups as dots, with only the last four
        // characters in clear.
        Assert.Equal("SYBEVEL-•••••-•••••-•••••-•" + key[^4..], page.DisplayKey);
        page.ToggleKeyCommand.Execute(null);
        Assert.Equal(key, page.DisplayKey);
        Assert.Equal("Hide", page.RevealLabel);
        // The copy is not awaited at once: the label reads Copied while it runs and goes back to
        // Copy once it completes.
        var copy = page.CopyKeyCommand.ExecuteAsync(null);
        Assert.Equal(key, copied);
        Assert.Equal("Copied", page.CopyLabel);
        await copy;
        Assert.Equal("Copy", page.CopyLabel);
    }

    [Fact]
    public async Task The_PC_id_is_shown_in_groups_and_copied_whole_and_a_missing_one_offers_no_copy()
    {
        string? copied = null;
        // Only the PC and the copy callback are used here; the other arguments are null.
        AboutSettingsViewModel About(string id) => new(null!, new TestPc(id), _ => true,
            text => { copied = text; return Task.CompletedTask; }, null!);

        var about = About("0123456789ABCDEFXYZ");
        // The short form shows the id's first sixteen characters in four groups of four. The
        // trailing XYZ is left out of it, but the copy carries the whole id.
        Assert.Equal("0123-4567-89AB-CDEF", about.DeviceIdShort);
        await about.CopyDeviceIdCommand.ExecuteAsync(null);
        Assert.Equal("0123456789ABCDEFXYZ", copied);

        // An empty id shows a notice and disables the copy command.
        var none = About("");
        Assert.Equal("Not available on this PC", none.DeviceIdShort);
        Assert.False(none.CopyDeviceIdCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Deleting_the_index_asks_first_one_question_at_a_time_and_leaves_the_folders()
    {
        var sp = Services();
        var state = sp.GetRequiredService<AppStateService>();
        var advanced = sp.GetRequiredService<AdvancedSettingsViewModel>();
        await state.AddFolderAsync(Directory.CreateTempSubdirectory("sybevel-folder-").FullName);

        // Opening the clear question after the rebuild one closes the rebuild one, so only one
        // question is open at a time.
        advanced.BeginRebuildCommand.Execute(null);
        advanced.BeginClearCommand.Execute(null);
        Assert.False(advanced.RebuildConfirm.IsOpen);
        Assert.True(advanced.ClearConfirm.IsOpen);
        // Confirming the clear leaves no error and a known index size, and the added folder stays
        // on the folder list.
        await advanced.ClearConfirm.ConfirmCommand.ExecuteAsync(null);

        Assert.Equal("", advanced.ActionError);
        Assert.True(advanced.IsIndexSizeKnown);
        Assert.Single(await state.GetIndexedFoldersAsync());
    }
}
