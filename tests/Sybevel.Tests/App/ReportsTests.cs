/*
 * Covers three reporting paths: feedback sent to a local key server, path masking in the daily
 * log, and the crash hook on the UI dispatcher. The constructor points the sandbox variable at a
 * new temp data root, and Dispose clears it along with the server URL variable. Putting the class
 * in the AppPaths collection keeps it from running at the same time as the other tests that set
 * these process-wide variables.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Sybevel.App;
using Sybevel.App.Services;
using Sybevel.App.Services.Feedback;
using Sybevel.App.Services.Logging;
using Sybevel.App.ViewModels;
using Sybevel.App.Views;
using Sybevel.Engine;
using Sybevel.Engine.Licensing;
using Sybevel.Tests.Engine;

namespace Sybevel.Tests.App;

/// <summary>Runs in a sandbox data root, so it shares the collection of every test that sets one.</summary>
[Collection(nameof(AppPaths))]
public sealed class ReportsTests : IDisposable
{
    public ReportsTests() =>
        Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, Directory.CreateTempSubdirectory("sybevel-app-").FullName);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, null);
        Environment.SetEnvironmentVariable(HttpLicenseValidator.ServerUrlVariable, null);
    }

    [Fact]
    public async Task Feedback_goes_to_the_key_server_with_the_problem_details_and_each_answer_has_its_words()
    {
        using var server = new KeyServer();
        var status = 200;
        JsonNode? sent = null;
        // The handler records each request body. It answers the feedback path with whatever status
        // the test has set and every other path with 404.
        server.Answer = (path, body) => { sent = body; return (path == "feedback" ? status : 404, new { }); };
        Environment.SetEnvironmentVariable(HttpLicenseValidator.ServerUrlVariable, server.Url);
        var provider = Program.BuildServices(new ServiceCollection());
        Directory.CreateDirectory(AppPaths.LogsDirectory);
        // A log line holding a full document path, which must appear masked in the details that
        // are sent.
        File.WriteAllText(Path.Combine(AppPaths.LogsDirectory, "sybevel-20260301.log"), @"[INF] Indexed C:\Users\ana\Plans\budget.xlsx");

        // The app as joined: nothing stored on this PC, so nothing is sent.
        var noKey = provider.GetRequiredService<FeedbackViewModel>();
        noKey.Message = "Hello";
        await noKey.SendCommand.ExecuteAsync(null);
        Assert.Equal(FeedbackLabels.NoKey, noKey.Status);
        Assert.Equal(0, server.Requests);

        // A stored trial record gives the sender a token to send; this hand-built sender uses this
        // store in place of the app's.
        var store = new MemoryLicenseStore { Trial = new TrialRecord(DateTime.UtcNow, DateTime.UtcNow, "PC-1", [], "trial-token") };
        var feedback = new FeedbackViewModel(
            new HttpFeedbackSender(HttpLicenseValidator.CreateClient(server.Url), store, "1.2.3", NullLogger<HttpFeedbackSender>.Instance),
            provider.GetRequiredService<IProblemDetailsSource>())
        { IsProblem = true };
        // Sets the status the server will answer, sends the same message again and returns the
        // label the view model shows for that answer.
        async Task<string?> SendAsync(int answer)
        {
            status = answer;
            feedback.Message = "It stopped reading.";
            await feedback.SendCommand.ExecuteAsync(null);
            return feedback.Status;
        }

        Assert.Equal(FeedbackLabels.Sent, await SendAsync(200));
        Assert.Equal("problem", (string?)sent!["kind"]);
        Assert.Equal("It stopped reading.", (string?)sent["message"]);
        Assert.Equal("trial-token", (string?)sent["token"]);
        Assert.Equal("None", (string?)sent["details"]!["facts"]!["Folders"]);
        Assert.Contains("Indexed <file>.xlsx", (string?)sent["details"]!["lines"]);
        // 429, 403 and 500 each map to a label of their own.
        Assert.Equal(FeedbackLabels.Busy, await SendAsync(429));
        Assert.Equal(FeedbackLabels.Refused, await SendAsync(403));
        Assert.Equal(FeedbackLabels.Failed, await SendAsync(500));
        // Once the server is disposed the send cannot connect, which reads as Offline, and the
        // typed message is kept in the box.
        server.Dispose();
        Assert.Equal(FeedbackLabels.Offline, await SendAsync(200));
        Assert.Equal("It stopped reading.", feedback.Message);
    }

    [Fact]
    public void The_daily_log_masks_document_and_folder_paths()
    {
        // The logger is disposed before the file is read below, so the read sees every line logged
        // in the block.
        using (var logger = AppLogger.Create(AppPaths.LogsDirectory, redactPaths: true))
        {
            logger.Information("Indexed {Path}", @"C:\Users\ana\Plans\budget.xlsx");
            logger.Warning(new IOException(@"Access to 'D:\Private\Letters' is denied."), "Read failed in {Folder}", @"\\server\share\ana");
            // The app's own data root is not masked as a folder; as the assertion shows, it is
            // written in its environment-variable form.
            logger.Information("Data in {Data}", Path.Combine(AppPaths.Root, "data"));
        }

        // The log file is named for today's local date.
        var text = File.ReadAllText(Path.Combine(AppPaths.LogsDirectory, $"sybevel-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("Indexed <file>.xlsx", text);
        Assert.Contains("Read failed in <folder>", text);
        Assert.Contains("Access to '<folder>' is denied.", text);
        Assert.Contains(@"Data in %LOCALAPPDATA%\Sybevel", text);
        Assert.DoesNotContain("Plans", text);
        Assert.DoesNotContain("Letters", text);
        Assert.DoesNotContain(AppPaths.Root, text);
    }

    [AvaloniaFact]
    public void An_unhandled_error_writes_the_crash_log_and_offers_a_report_and_a_restart()
    {
        var restarted = false;
        var owner = new Window();
        owner.Show();
        // The hook receives the owner for its dialog and a restart action, both as callbacks; here
        // restart only sets a flag.
        CrashReporter.InstallUiHook(() => owner, () => restarted = true);

        // Posting a throwing job and then running the queue raises the dispatcher's unhandled
        // exception on this thread, where the hook handles it.
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException("The index went away."));
        Dispatcher.UIThread.RunJobs();

        // Exactly one crash file is expected; it holds JSON with the error's source and the
        // exception message.
        var crash = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(AppPaths.LogsDirectory, "crash-*.log"))))!;
        Assert.Equal("Dispatcher.UnhandledException", (string?)crash["source"]);
        Assert.Equal("The index went away.", (string?)crash["exception"]!["message"]);
        var dialog = Assert.IsType<StartupErrorWindow>(Assert.Single(owner.OwnedWindows));
        var restart = dialog.FindControl<Button>("RestartButton")!;
        Assert.True(restart.IsVisible);
        restart.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(restarted);
        dialog.Close();
        owner.Close();
    }
}
