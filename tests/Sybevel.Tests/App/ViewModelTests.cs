/*
 * Unit tests for small view-model helpers. They cover the marking of query words in names, passage
 * cleanup and location labels, the cancelling of superseded search runs, and the order in which
 * the status bar ranks failures, the pause and indexing. Node builds a root FolderNode with a
 * given name and status.
 */
using Sybevel.App.Services.FolderTree;
using Sybevel.App.ViewModels;

namespace Sybevel.Tests.App;

public class ViewModelTests
{
    [Fact]
    public void Names_mark_query_words_only_where_a_word_starts()
    {
        // Only query words at the start of a word are marked, so port inside Report is not; a null
        // query leaves the name as it is.
        Assert.Equal("[[Tax]] return [[2023]]", MatchText.MarkMatches("Tax return 2023", "tax 2023"));
        Assert.Equal("Report", MatchText.MarkMatches("Report", "port"));
        // Overlapping words make one mark.
        Assert.Equal("[[Invoice]]s", MatchText.MarkMatches("Invoices", "inv invoice"));
        Assert.Equal("Plan", MatchText.MarkMatches("Plan", null));
    }

    [Fact]
    public void Passages_keep_the_engine_marks_and_drop_blank_space()
    {
        // The engine's b tags become double-bracket marks, runs of spaces collapse, and blank
        // lines are joined with the given separator.
        Assert.Equal("…the [[tax]] office · pays",
            MatchText.CleanPassage("…the <b>tax</b>   office\n\n  pays  ", " · "));
        // A PDF gives Page plus its section, a pptx gives Slide, and a blank section with no
        // number gives empty text.
        Assert.Equal("Page 3, Terms", MatchText.WhereLabel("Terms", 3, ".pdf"));
        Assert.Equal("Slide 4", MatchText.WhereLabel(null, 4, ".pptx"));
        Assert.Equal("", MatchText.WhereLabel(" ", null, ".txt"));
    }

    [Fact]
    public void A_new_search_run_cancels_the_one_before()
    {
        var runs = new SearchRuns();
        // Starting a second run cancels the first. Finishing the stale run leaves the second one
        // current, and finishing the second leaves no run current.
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
        // A failure outranks the pause, which outranks indexing; with no folder busy, the count of
        // scanned pages left is reported.
        Assert.Equal("Could not index Old", StatusBarText.RightStatus([reading, failed], paused: true));
        Assert.Equal("Reading scanned pages · 2 files left",
            StatusBarText.RightStatus([Node("Home", FolderStatus.Idle)], paused: false, scannedLeft: 2));
        Assert.Equal("", StatusBarText.RightStatus([], paused: false));
    }

    private static FolderNode Node(string name, FolderStatus status) => new()
    {
        Path = "/data/" + name, Name = name, FileCount = 3, IsRoot = true, IsCloud = false, Status = status,
    };
}
