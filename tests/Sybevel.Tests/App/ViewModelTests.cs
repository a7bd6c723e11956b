using Microsoft.Extensions.Logging.Abstractions;
using Sybevel.App.Services.FolderTree;
using Sybevel.App.Services.Update;
using Sybevel.App.ViewModels;

namespace Sybevel.Tests.App;

public class ViewModelTests
{
    [Fact]
    public void Names_mark_query_words_only_where_a_word_starts()
    {
        Assert.Equal("[[Tax]] return [[2023]]", MatchText.MarkMatches("Tax return 2023", "tax 2023"));
        Assert.Equal("Report", MatchText.MarkMatches("Report", "port"));
        // Overlapping words make one mark.
        Assert.Equal("[[Invoice]]s", MatchText.MarkMatches("Invoices", "inv invoice"));
        Assert.Equal("Plan", MatchText.MarkMatches("Plan", null));
    }

    [Fact]
    public void Passages_keep_the_engine_marks_and_drop_blank_space()
    {
        Assert.Equal("…the [[tax]] office · pays",
            MatchText.CleanPassage("…the <b>tax</b>   office\n\n  pays  ", " · "));
        Assert.Equal("Page 3, Terms", MatchText.WhereLabel("Terms", 3, ".pdf"));
        Assert.Equal("Slide 4", MatchText.WhereLabel(null, 4, ".pptx"));
        Assert.Equal("", MatchText.WhereLabel(" ", null, ".txt"));
    }

    [Fact]
    public async Task An_inline_confirm_runs_its_action_only_once_confirmed_and_closes_first()
    {
        var ran = 0;
        var openWhileRunning = true;
        InlineConfirm confirm = null!;
        confirm = new InlineConfirm("Delete", () =>
        {
            ran++;
            openWhileRunning = confirm.IsOpen;
            return Task.CompletedTask;
        });

        confirm.Open("Delete it?");
        confirm.KeepCommand.Execute(null);
        Assert.False(confirm.IsOpen);
        Assert.Equal(0, ran);

        confirm.Open("Delete it?");
        Assert.True(confirm.IsOpen);
        await confirm.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(1, ran);
        Assert.False(openWhileRunning);
    }

    [Fact]
    public void A_new_search_run_cancels_the_one_before()
    {
        var runs = new SearchRuns();
        var first = runs.Start();
        var second = runs.Start();
        Assert.True(first.IsCancellationRequested);
        Assert.False(runs.IsCurrent(first));
        runs.Finish(first);
        Assert.True(runs.IsCurrent(second));
        runs.Finish(second);
        Assert.False(runs.IsCurrent(second));
    }

    [Fact]
    public void The_status_word_puts_failures_then_the_pause_then_reading_first()
    {
        var waiting = Node("Mail", FolderStatus.Waiting);
        var reading = Node("Work", FolderStatus.Indexing);
        var failed = Node("Old", FolderStatus.Failed);

        Assert.Equal("Indexing Work", StatusBarText.RightStatus([waiting, reading], paused: false));
        Assert.Equal("Reading paused", StatusBarText.RightStatus([waiting, reading], paused: true));
        Assert.Equal("Could not index Old", StatusBarText.RightStatus([reading, failed], paused: true));
        Assert.Equal("Reading scanned pages · 2 files left",
            StatusBarText.RightStatus([Node("Home", FolderStatus.Idle)], paused: false, scannedLeft: 2));
        Assert.Equal("", StatusBarText.RightStatus([], paused: false));
    }

    [Fact]
    public async Task The_update_page_checks_now_and_offers_what_it_found()
    {
        var info = new UpdateInfo(new Version(9, 1, 0), "https://localhost/setup.exe", new string('0', 64), null);
        var coordinator = new UpdateCoordinator(new FoundSource(info), new NoInstaller(), new MemorySettings(),
            () => false, TimeProvider.System, new Version(1, 0, 0), TimeSpan.FromMilliseconds(1), NullLogger.Instance);
        var page = new UpdatesSettingsViewModel(coordinator, post => post(), NullLogger<UpdatesSettingsViewModel>.Instance);

        Assert.False(page.HasOffer);
        await page.CheckNowCommand.ExecuteAsync(null);

        Assert.True(page.HasOffer);
        Assert.Equal("Sybevel 9.1.0 is ready to install.", page.StatusText);
        Assert.True(page.CanInstallNow);
        Assert.False(page.CanCheck);
    }

    private static FolderNode Node(string name, FolderStatus status) => new()
    {
        Path = "/data/" + name, Name = name, FileCount = 3, IsRoot = true, IsCloud = false, Status = status,
    };

    private sealed class FoundSource(UpdateInfo info) : IUpdateSource
    {
        public Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct) =>
            Task.FromResult(UpdateCheckResult.Available(info));
    }

    private sealed class NoInstaller : IUpdateInstaller
    {
        public Task<UpdatePreparation> PrepareAsync(UpdateInfo update, IProgress<double> progress, CancellationToken ct) =>
            throw new NotSupportedException();

        public UpdateLaunchStatus Launch(UpdateInfo update, string installerPath, bool relaunch) =>
            throw new NotSupportedException();
    }

    private sealed class MemorySettings : IUpdateSettingsStore
    {
        private readonly Dictionary<string, string> _values = new();

        public Task<string> GetAsync(string key, string fallback, CancellationToken ct) =>
            Task.FromResult(_values.GetValueOrDefault(key, fallback));

        public Task SetAsync(string key, string value, CancellationToken ct)
        {
            _values[key] = value;
            return Task.CompletedTask;
        }
    }
}
