/*
 * Drives the quick search palette end to end. A real engine host indexes six files, five in a Work
 * folder and one in its Trips subfolder, and a FolderTreeService supplies the roots. Keys and text
 * typed into a headless QuickSearchWindow then move the selection, set and drop the scope, reveal
 * and open a file, and hand a failed query over to the main app. After every key the test awaits
 * PendingSearch, so each assertion sees the search that key started. On reopening, the query box
 * starts empty.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.Extensions.Logging.Abstractions;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.App.ViewModels;
using Sybevel.App.Views;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;

namespace Sybevel.Tests.App;

public class QuickSearchTests
{
    [AvaloniaFact]
    public async Task The_palette_lists_five_files_and_its_keys_scope_open_and_hand_over()
    {
        await using var host = await EngineHost.StartAsync();
        var work = host.Folder("Work");
        var trips = Directory.CreateDirectory(Path.Combine(work, "Trips")).FullName;
        // Budget 1 to Budget 5 go in Work and Budget 6 in Trips, so a query for budget matches six
        // files; the palette lists five and reports one more.
        for (var i = 1; i <= 6; i++)
            File.WriteAllText(Path.Combine(i < 6 ? work : trips, $"Budget {i}.txt"), $"The budget for month {i}.");
        await host.AddFolderAsync(work);
        await host.IndexAsync(work);
        var tree = new FolderTreeService(host.Get<ILibraryQueries>(), host.Get<IIndexQueueService>(),
            new AppStateService(host.Get<ISqliteStore>(), NullLogger<AppStateService>.Instance), a => a(),
            NullLogger<FolderTreeService>.Instance);
        await tree.RefreshAsync();

        var opened = new List<string>();
        // Open and reveal both append to the opened list, and reveal adds a prefix, so the final
        // assertion checks which of them ran and in what order.
        var vm = new QuickSearchViewModel(host.Get<ISearchService>(), () => tree.Roots,
            p => { opened.Add(p); return true; }, p => opened.Add("reveal " + p),
            NullLogger<QuickSearchViewModel>.Instance, TimeSpan.Zero, TimeSpan.Zero, "");
        QuickSearchHandOver? handOver = null;
        vm.OpenInSybevelRequested += (_, h) => handOver = h;
        var window = new QuickSearchWindow(vm);
        // Sends one key to the window, then waits for any search that key started, so scope
        // changes show up in Results before the next assertion.
        async Task Key(Key key, RawInputModifiers modifiers = RawInputModifiers.None)
        {
            window.KeyPress(key, modifiers, PhysicalKey.None, null);
            await vm.PendingSearch;
        }

        window.ShowAtCursorScreen();
        window.KeyTextInput("budget");
        await vm.PendingSearch;
        Assert.Equal(5, vm.Results.Count);
        Assert.Equal("1 more in Sybevel", vm.MoreText);
        Assert.StartsWith("[[Budget]] ", vm.SelectedResult!.MarkedName);
        Assert.Contains("[[budget]]", vm.SelectedResult.MatchLine);

        await Key(Avalonia.Input.Key.Down);
        Assert.Equal(1, vm.SelectedIndex);
        // The first Tab scopes the palette to the root Work; the second narrows it to Trips, where
        // only Budget 6 lives.
        await Key(Avalonia.Input.Key.Tab);
        Assert.Equal(work, vm.ScopePath);
        await Key(Avalonia.Input.Key.Tab);
        Assert.Equal("Trips", vm.ScopeLabel);
        Assert.Equal(trips, Assert.Single(vm.Results).FolderPath);

        // Backspace edits the query first; only in an empty box does it drop the scope.
        vm.Query = "";
        await Key(Avalonia.Input.Key.Back);
        Assert.Null(vm.ScopePath);

        window.KeyTextInput("budget 6");
        await vm.PendingSearch;
        // Meta+Enter reveals the selected file and plain Enter opens it and hides the window,
        // matching the order in the expected list.
        await Key(Avalonia.Input.Key.Enter, RawInputModifiers.Meta);
        await Key(Avalonia.Input.Key.Enter);
        Assert.Equal(["reveal " + Path.Combine(trips, "Budget 6.txt"), Path.Combine(trips, "Budget 6.txt")], opened);
        Assert.False(window.IsVisible);

        window.ShowAtCursorScreen();
        Assert.Equal("", vm.Query);
        window.KeyTextInput("holiday");
        await vm.PendingSearch;
        Assert.True(vm.NothingFound);
        // With nothing found, OpenInSybevel raises the event with the typed query and hides the
        // palette.
        vm.OpenInSybevelCommand.Execute(null);
        Assert.Equal(new QuickSearchHandOver("holiday", null, null), handOver);
        Assert.False(window.IsVisible);

        window.ShowAtCursorScreen();
        await Key(Avalonia.Input.Key.Escape);
        Assert.False(window.IsVisible);
    }
}
