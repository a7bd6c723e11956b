/*
 * Runs the real MainWindow on Program's container in a fresh sandbox, driven by key presses, typed
 * text, a drag and drop and pointer moves. The constructor writes two documents that mention
 * zeppelin under a temp folder, one of them in a Reports subfolder. OpenAsync opens either a first
 * run or a returning one. In the returning run the folder is added, the first run is marked
 * complete and the folder is queued for indexing, and the method waits until the folder's root is
 * idle. Until is the common wait, polling a condition while letting dispatcher work run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Sybevel.App;
using Sybevel.App.Controls;
using Sybevel.App.Controls.Rail;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.App.Services.Thumbnails;
using Sybevel.App.ViewModels;
using Sybevel.App.Views;
using Sybevel.Engine;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Search;

namespace Sybevel.Tests.App;

/// <summary>The main window as the app builds it, on a fresh data folder, driven by keys and the pointer.</summary>
[Collection(nameof(AppPaths))]
public class WindowTests
{
    private readonly string _docs = Directory.CreateTempSubdirectory("sybevel-docs-").FullName;

    public WindowTests()
    {
        // Both files contain zeppelin, one as a text note and one as a CSV sheet, so a search for
        // it finds two files of different kinds.
        File.WriteAllText(Path.Combine(_docs, "harbour notes.txt"), "The lighthouse keeper repainted the zeppelin hangar.");
        Directory.CreateDirectory(Path.Combine(_docs, "Reports"));
        File.WriteAllText(Path.Combine(_docs, "Reports", "zeppelin budget.csv"), "Item,Cost\nZeppelin helium,8400\nRope,90\n");
    }

    [AvaloniaFact]
    public async Task Onboarding_takes_a_dropped_folder_and_the_examples_and_opens_search_on_them()
    {
        // A first run opens on onboarding.
        var (window, vm, services) = await OpenAsync(returning: false);
        var onboarding = Assert.IsType<OnboardingViewModel>(vm.CurrentViewModel);

        // Enter moves from the first step to the folders step.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.True(onboarding.IsFoldersStep);
        var folder = await window.StorageProvider.TryGetFolderFromPathAsync(new Uri(_docs));
        var drop = new DataTransfer();
        drop.Add(DataTransferItem.CreateFile(folder!));
        // Drag enter, drag over and drop carrying one folder item add the docs folder to the
        // checked folders.
        foreach (var type in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(new Point(500, 300), type, drop, DragDropEffects.Link);
        Assert.Contains(onboarding.Folders, f => f.Path == _docs && f.IsChecked);

        // Quick search, then back through the done Folders step, then on to the key and Start.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        onboarding.GoToStepCommand.Execute(1);
        Assert.True(onboarding.IsFoldersStep);
        for (var i = 0; i < 3; i++) window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        // Onboarding ends on search. Both roots then have to finish indexing with files; the rail
        // shows one of them as Examples.
        await Until(() => vm.CurrentViewModel is SearchViewModel);
        var tree = services.GetRequiredService<FolderTreeService>();
        await Until(() => tree.Roots.Count == 2 && tree.Roots.All(r => r.Status == FolderStatus.Idle && r.FileCount > 0));
        Assert.Contains(vm.Rail.Rows, r => r.Name == "Examples");
        Assert.Equal(2, vm.StatusBar.Segments.Count);
    }

    [AvaloniaFact]
    public async Task Search_marks_matches_and_the_pane_draws_the_sheet_then_says_when_it_is_gone()
    {
        var (window, vm, services) = await OpenAsync(returning: true);
        var search = Assert.IsType<SearchViewModel>(vm.CurrentViewModel);

        // Typing into the query box starts a search, and both zeppelin files match.
        Type(window, "zeppelin");
        await Until(() => search.Results.Count == 2 && !search.IsSearching);
        Assert.StartsWith("I found 2 files", search.Reply);
        var sheet = search.Results.Single(r => r.Extension == ".csv");
        // The match in the name is wrapped in MarkedText's open mark.
        Assert.StartsWith(MarkedText.Open + "zeppelin", sheet.MarkedName);

        search.SelectedRow = sheet;
        // Selecting the sheet loads a preview page and its passages; the page is a workbook whose
        // header row holds Item and Cost.
        await Until(() => search.Pane.Page is not null && search.Pane.Passages.Count > 0);
        Assert.True(search.Pane.Page!.IsWorkbook);
        Assert.Equal(["Item", "Cost"], search.Pane.Page.Columns.Where(c => c.Head && c.Markup.Length > 0).Select(c => c.Markup));

        // After the file is deleted, selecting another row and then the sheet again reloads the
        // pane, which now reports the file missing and offers no launch.
        File.Delete(sheet.Hit.FilePath);
        search.SelectedRow = search.Results.First(r => r != sheet);
        search.SelectedRow = sheet;
        await Until(() => search.Pane.IsMissing);
        Assert.Equal(ResultPaneViewModel.MissingText, search.Pane.Notice);
        Assert.False(search.Pane.CanLaunch);

        // Passages that reach an earlier row after another was picked stay out of the pane.
        var notes = search.Results.First(r => r != sheet);
        // The notes' passages wait on this TaskCompletionSource, so they can be released after the
        // sheet has been shown.
        var held = new TaskCompletionSource<IReadOnlyList<MatchedChunk>>();
        var pane = new ResultPaneViewModel(new HeldSearch(notes.Hit.FileId, held.Task),
            services.GetRequiredService<IPreviewService>(), NullLogger.Instance, () => true);
        pane.Show(notes, "zeppelin");
        // The first Show's PendingLoad is kept so the test can wait for that stale load to finish.
        var first = pane.PendingLoad;
        // Waiting for a filled Modified fact lets the notes load get under way before the sheet
        // replaces it.
        await Until(() => pane.Facts.Any(f => f.Label == "Modified" && f.Value.Length > 0));
        pane.Show(sheet, "zeppelin");
        await Until(() => pane.PendingLoad.IsCompleted);
        // The held passages are released only now, for a row the pane no longer shows, so they
        // must not appear among its passages.
        held.SetResult([new MatchedChunk { ChunkId = 1, ChunkIdx = 0, Snippet = "the lighthouse keeper", Score = 0 }]);
        await Until(() => first.IsCompleted);
        Assert.DoesNotContain(pane.Passages, p => p.Text.Contains("lighthouse"));
    }

    /// <summary>Holds one file's passages until the test lets them through; other files have none.</summary>
    private sealed class HeldSearch(long fileId, Task<IReadOnlyList<MatchedChunk>> held) : ISearchService
    {
        /// <summary>
        /// Returns the held task only for the held file id and an empty list for any other file;
        /// the pane's path here uses only this member.
        /// </summary>
        public Task<IReadOnlyList<MatchedChunk>> GetMatchedChunksForFileAsync(long id, string query, int limit, CancellationToken ct) =>
            id == fileId ? held : Task.FromResult<IReadOnlyList<MatchedChunk>>([]);
        public Task<IReadOnlyList<SearchResult>> SearchAsync(string query, int topK, string? scopePath, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<SearchResult>> BrowseRecentAsync(string? scopePath, int limit, CancellationToken ct) => throw new NotSupportedException();
        public Task<string> GetOpeningTextAsync(long fileId, int maxChars, CancellationToken ct) => throw new NotSupportedException();
    }

    [AvaloniaFact]
    public async Task The_rail_scopes_the_search_peeks_when_closed_and_the_status_bar_lists_the_folder()
    {
        var (window, vm, _) = await OpenAsync(returning: true);
        var search = Assert.IsType<SearchViewModel>(vm.CurrentViewModel);

        // Expanding the docs row shows Reports, and selecting it scopes the view to that folder
        // and browses its single file.
        vm.Rail.ToggleExpandCommand.Execute(vm.Rail.Rows.Single(r => r.Path == _docs));
        vm.Rail.SelectCommand.Execute(vm.Rail.Rows.Single(r => r.Name == "Reports"));
        await Until(() => search.IsScoped && search.IsBrowsing && search.Results.Count == 1);

        Type(window, "zeppelin");
        // The scoped search finds the one Reports file and counts the other match as one more in
        // all folders.
        await Until(() => search.Results.Count == 1 && search.HasMore);
        Assert.Equal("1 more in all folders", search.MoreText);

        // Closing the rail leaves its strip. Moving the pointer over the strip, halfway across and
        // 40 px down, opens the peek lens.
        await vm.Rail.ToggleCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var strip = window.GetVisualDescendants().OfType<ItemsControl>().Single(c => c.Name == "Strip");
        var mark = strip.TranslatePoint(new Point(strip.Bounds.Width / 2, 40), window)!.Value;
        window.MouseMove(mark);
        Assert.True(window.GetVisualDescendants().OfType<PeekLens>().Single().IsOpen);

        var bar = window.GetVisualDescendants().OfType<StatusBarView>().Single();
        // Checking the summary toggle opens the status bar popup, whose only row is the docs
        // folder.
        bar.GetVisualDescendants().OfType<ToggleButton>().Single(b => b.Name == "SummaryButton").IsChecked = true;
        Assert.True(bar.GetVisualDescendants().OfType<Popup>().Single().IsOpen);
        Assert.Equal(_docs, Assert.Single(vm.StatusBar.Rows).Path);

        // Add folder on the rail leads to the Folders section of Settings.
        vm.Rail.AddFolderCommand.Execute(null);
        Assert.Equal(SettingsSection.Folders, Assert.IsType<SettingsViewModel>(vm.CurrentViewModel).CurrentItem.Section);
    }

    [AvaloniaFact]
    public async Task The_header_keys_open_settings_and_hide_the_rail_and_the_theme_is_remembered()
    {
        var (window, vm, services) = await OpenAsync(returning: true);

        // Ctrl+comma opens Settings, Escape goes back to search, and Ctrl+B closes the rail.
        window.KeyPress(Key.OemComma, RawInputModifiers.Control, PhysicalKey.Comma, null);
        Assert.IsType<SettingsViewModel>(vm.CurrentViewModel);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.IsType<SearchViewModel>(vm.CurrentViewModel);
        window.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, null);
        Assert.False(vm.Rail.IsOpen);

        // dark holds the variant the toggle should produce, which is the opposite of the current
        // one.
        var dark = Application.Current!.ActualThemeVariant != ThemeVariant.Dark;
        await vm.ToggleThemeCommand.ExecuteAsync(null);
        Assert.Equal(dark, Application.Current.ActualThemeVariant == ThemeVariant.Dark);
        // Resetting the requested theme to Default and then initializing a new ThemeService brings
        // back the stored choice, which shows the toggle was saved.
        Application.Current.RequestedThemeVariant = ThemeVariant.Default;
        await new ThemeService(services.GetRequiredService<AppStateService>()).InitializeAsync();
        Assert.Equal(dark, Application.Current.ActualThemeVariant == ThemeVariant.Dark);

        // The license banner is shown here. The keyword-only notice appears only once KeywordOnly
        // is set.
        Assert.True(vm.ShowLicenseBanner);
        const string keywordOnly = "This PC can't run AI search. Results match words, not meaning.";
        // Counts only text blocks that are visible through every one of their parents.
        bool Shows(string text) => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text);
        Assert.False(Shows(keywordOnly));
        vm.KeywordOnly = true;
        Assert.True(Shows(keywordOnly));
    }

    /// <summary>The window on a fresh data folder: a first run, or a returning one with the docs already read.</summary>
    private async Task<(Window, MainWindowViewModel, IServiceProvider)> OpenAsync(bool returning)
    {
        Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, Directory.CreateTempSubdirectory("sybevel-app-").FullName);
        Program.SkipSplash = true;
        var services = Program.BuildServices();
        // The schema is created before any service reads from or writes to the store.
        await services.GetRequiredService<Sybevel.Engine.Storage.ISqliteStore>().EnsureSchemaUpToDateAsync();
        if (returning)
        {
            var state = services.GetRequiredService<AppStateService>();
            await state.AddFolderAsync(_docs);
            await state.MarkFirstRunCompleteAsync();
            // The docs folder is queued to index new files, and OpenAsync later waits for that
            // indexing to finish.
            await services.GetRequiredService<IIndexQueueService>().EnqueueAsync(_docs, EnqueueMode.IndexNew);
        }

        var vm = services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow(vm) { Width = 1000, Height = 700 };
        window.Show();
        await window.EnsureInitializedAsync();
        if (returning)
        {
            var tree = services.GetRequiredService<FolderTreeService>();
            // The pattern waits for exactly one root, idle and holding both docs files.
            await Until(() => tree.Roots is [{ Status: FolderStatus.Idle, FileCount: 2 }]);
        }
        return (window, vm, services);
    }

    private static void Type(Window window, string text)
    {
        // The query box is focused first so the typed text reaches it.
        window.GetVisualDescendants().OfType<TextBox>().Single(b => b.Name == "QueryBox").Focus();
        window.KeyTextInput(text);
    }

    private static async Task Until(Func<bool> done)
    {
        // Runs the dispatcher's queued jobs every 50 ms so UI work posted by the app can proceed,
        // and fails with Timed out once 30 seconds have passed.
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 30_000, "Timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }
}
