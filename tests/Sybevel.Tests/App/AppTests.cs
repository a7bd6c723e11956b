using System.Reflection;
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Sybevel.App;
using Sybevel.App.Controls;
using Sybevel.App.Services.Update;
using Sybevel.App.ViewModels;
using Sybevel.Engine;

namespace Sybevel.Tests.App;

/// <summary>
/// The app as Program.Main starts it: Program's services on a fresh data folder, then App set up on a
/// desktop lifetime that runs until the app ends it.
/// </summary>
[Collection(nameof(AppPaths))]
public sealed class AppTests : IDisposable
{
    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, null);
        Environment.SetEnvironmentVariable(ManifestUpdateSource.UrlOverrideVariable, null);
    }

    [AvaloniaFact]
    public async Task A_reaction_level_chosen_in_Settings_is_kept_and_the_face_runs_at_it_on_the_next_start()
    {
        var general = Services().GetRequiredService<GeneralSettingsViewModel>();
        await general.RefreshAsync();
        general.ReactionsCalm = true;
        await general.PendingWrites;
        // The next start is a new process: the control's own default, Program's services on the same data.
        CompanionFace.DefaultReactions = ReactionLevel.On;

        var desktop = SetUp(Services(AppPaths.Root), []);
        desktop.MainWindow!.Show();

        Assert.Equal(ReactionLevel.Calm, desktop.MainWindow.GetVisualDescendants().OfType<CompanionFace>().First().EffectiveReactions);
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void Closing_the_window_hides_it_while_Sybevel_keeps_running_and_Quit_ends_it(bool keepRunning)
    {
        var services = Services();
        Run(SetUp(services, []), async desktop =>
        {
            var ended = false;
            desktop.Exit += (_, _) => ended = true;
            // The switch "Keep running after you close the window".
            var general = services.GetRequiredService<GeneralSettingsViewModel>();
            await general.RefreshAsync();
            general.RunInBackground = keepRunning;
            await general.PendingWrites;
            Dispatcher.UIThread.RunJobs();

            var window = desktop.MainWindow!;
            window.Close();
            Assert.Equal(!keepRunning, ended);
            if (!keepRunning) return;
            Assert.False(window.IsVisible);

            var quit = TrayIcon.GetIcons(Application.Current!)!.Single().Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == "Quit");
            ((INativeMenuItemExporterEventsImplBridge)quit).RaiseClicked();
            Assert.True(ended);
        });
    }

    [AvaloniaFact]
    public void The_brand_preview_writes_a_light_and_a_dark_frame_and_closes()
    {
        var frames = Path.Combine(Directory.CreateTempSubdirectory("sybevel-frames-").FullName, "frames");
        string[] args = ["--splash-frames", frames];
        // The preview reads its folder from the process's command line, as Program.Main was given it.
        var commandLine = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic)!;
        var own = commandLine.GetValue(null);
        commandLine.SetValue(null, (string[])["Sybevel.App", .. args]);
        try
        {
            Run(SetUp(null, args), _ => Task.CompletedTask);
        }
        finally
        {
            commandLine.SetValue(null, own);
        }

        Assert.Equal(["dark.png", "light.png"], Directory.GetFiles(frames).Select(Path.GetFileName).Order());
        var (light, dark) = (File.ReadAllBytes(Path.Combine(frames, "light.png")), File.ReadAllBytes(Path.Combine(frames, "dark.png")));
        Assert.All([light, dark], png => Assert.Equal((byte[])[0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]));
        Assert.NotEqual(light, dark);
    }

    private static IServiceProvider Services(string? root = null)
    {
        Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, root ?? Directory.CreateTempSubdirectory("sybevel-app-").FullName);
        // No update check leaves this machine.
        Environment.SetEnvironmentVariable(ManifestUpdateSource.UrlOverrideVariable, "http://127.0.0.1:9/latest.json");
        Program.SkipSplash = true;
        return Program.BuildServices();
    }

    /// <summary>
    /// App set up on a desktop lifetime with Program's services, as Program.Main does. Main hands the
    /// lifetime over before the setup; this test's application is set up already, so it is put in place.
    /// </summary>
    private static ClassicDesktopStyleApplicationLifetime SetUp(IServiceProvider? services, string[] args)
    {
        typeof(Program).GetProperty(nameof(Program.Services))!.SetValue(null, services);
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = args };
        var app = Application.Current!;
        typeof(Application).GetField("_applicationLifetime", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(app, desktop);
        app.OnFrameworkInitializationCompleted();
        return desktop;
    }

    /// <summary>Starts the lifetime: <paramref name="drive"/> runs once the main window shows, and this returns when the app has ended it.</summary>
    private static void Run(ClassicDesktopStyleApplicationLifetime desktop, Func<IClassicDesktopStyleApplicationLifetime, Task> drive)
    {
        Exception? failed = null;
        Dispatcher.UIThread.Post(async () =>
        {
            try { await drive(desktop); }
            catch (Exception ex) { failed = ex; desktop.Shutdown(); }
        });
        // A run the app never ends fails instead of hanging.
        DispatcherTimer.RunOnce(() => { failed ??= new TimeoutException("The app did not end."); desktop.Shutdown(); }, TimeSpan.FromSeconds(60));
        desktop.Start(desktop.Args ?? []);
        if (failed is not null) ExceptionDispatchInfo.Throw(failed);
    }
}
