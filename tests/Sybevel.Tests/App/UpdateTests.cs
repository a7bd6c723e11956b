/*
 * Tests the update flow built from Program's container against a local update server that serves a
 * signed manifest and a random-byte installer. AppAsync sets a fresh sandbox and points the
 * manifest URL override at that server while the services are built, then clears both variables.
 * Tests that need other parts build an UpdateCoordinator by hand through Coordinator, swapping in
 * their own source or installer. The cases cover offering and downloading a newer version, which
 * manifests are believed, the hash check before the installer is started at quit, an equal
 * version, and showing What's new once after the stored last-run version changes.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Sybevel.App;
using Sybevel.App.Services.Update;
using Sybevel.App.ViewModels;
using Sybevel.App.Views;
using Sybevel.Engine;
using Sybevel.Engine.Storage;
using Sybevel.Stubs.UpdateServer;

namespace Sybevel.Tests.App;

/// <summary>The update flow as Program joins it, against the update-server stand-in on loopback.</summary>
[Collection(nameof(AppPaths))]
public class UpdateTests
{
    [Fact]
    public async Task A_newer_version_is_offered_downloaded_and_refused_by_the_Authenticode_check()
    {
        await using var server = await UpdateServer.StartAsync(NewInstaller(), "9.9.9", 0);
        var (_, coordinator) = await AppAsync(server.ManifestUrl);
        // The page runs each posted action at once, so its updates happen inline on the test
        // thread.
        var page = new UpdatesSettingsViewModel(coordinator, a => a(), NullLogger<UpdatesSettingsViewModel>.Instance);
        var seen = new List<UpdateState>();
        coordinator.StateChanged += (_, s) => seen.Add(s);

        await page.CheckNowCommand.ExecuteAsync(null);
        // A three-part manifest version reads as a four-part Version whose last part is 0.
        Assert.Equal(new Version(9, 9, 9, 0), Assert.IsType<UpdateState.Available>(coordinator.State).Info.Version);
        Assert.True(page.IsUpdateAvailable);
        Assert.Equal("Version 9.9.9", page.OfferText);

        await page.InstallNowCommand.ExecuteAsync(null);
        // Downloaded and its hash matched; no signature is trusted off Windows, so nothing runs.
        Assert.Contains(seen, s => s is UpdateState.Verifying);
        Assert.Equal(UpdateFailure.VerificationFailed, Assert.IsType<UpdateState.Failed>(coordinator.State).Failure);
        // After the failure the offer stays on the page, alongside the message that verification
        // failed.
        Assert.True(page.HasOffer);
        Assert.Equal("The download could not be verified, so nothing was installed. Try again.", page.StatusText);
    }

    [Theory]
    [InlineData("as served", true)]
    [InlineData("signed with another key", false)]
    [InlineData("fetched from another host", false)]
    public async Task Only_a_manifest_signed_with_the_update_key_and_on_its_own_host_is_believed(string manifest, bool believed)
    {
        await using var server = await UpdateServer.StartAsync(NewInstaller(), "9.9.9", 0);
        // The manifest is fetched once as an envelope holding a base64url payload and a signature,
        // so each case can alter it before the app reads it.
        var envelope = JsonNode.Parse(await new HttpClient().GetStringAsync(server.ManifestUrl))!;
        if (manifest == "signed with another key")
        {
            // Re-signing the same payload with a fresh P-256 key leaves the content intact, but
            // the signature no longer comes from the update key.
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var payload = Base64Url.DecodeFromChars(envelope["payload"]!.GetValue<string>());
            envelope["sig"] = Base64Url.EncodeToString(other.SignData(payload, HashAlgorithmName.SHA256));
        }
        var url = manifest == "fetched from another host" ? server.ManifestUrl.Replace("127.0.0.1", "localhost") : server.ManifestUrl;
        var (app, _) = await AppAsync(url);
        // The source gets its reply from Reply rather than from the network, so only the URL and
        // the signature decide the outcome.
        var source = new ManifestUpdateSource(
            new HttpClient(new Reply(envelope.ToJsonString())), new UpdateSignatureVerifier(), UpdateVersions.Current, url, NullLogger.Instance);
        var coordinator = Coordinator(app, source, app.GetRequiredService<IUpdateInstaller>());

        await coordinator.CheckNowAsync();
        Assert.Equal(believed, coordinator.State is UpdateState.Available);
        // A manifest that is not believed reads as Unreachable rather than as any other failure.
        Assert.Equal(!believed, coordinator.State is UpdateState.Failed { Failure: UpdateFailure.Unreachable });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_installer_runs_at_quit_only_when_its_hash_is_the_manifests(bool changedAfterSigning)
    {
        var installer = NewInstaller();
        await using var server = await UpdateServer.StartAsync(installer, "9.9.9", 0);
        // Overwriting the installer after the server has started changes its bytes and so its
        // hash, while the manifest keeps the hash it was served with.
        if (changedAfterSigning) File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(1000));
        var (app, _) = await AppAsync(server.ManifestUrl);
        ProcessStartInfo? started = null;
        // Signature and file version taken as good, so the hash alone decides.
        var coordinator = Coordinator(app, app.GetRequiredService<IUpdateSource>(), new UpdateInstaller(
            new HttpClient(), (_, _) => true, _ => true, Directory.CreateTempSubdirectory("sybevel-dl-").FullName,
            1 << 20, TimeSpan.FromSeconds(30), NullLogger.Instance, start: psi => started = psi));

        await coordinator.CheckNowAsync();
        // InstallOnExitAsync and RunPendingInstallOnExit both return true only for the unchanged
        // installer.
        Assert.Equal(!changedAfterSigning, await coordinator.InstallOnExitAsync());
        Assert.Equal(!changedAfterSigning, coordinator.RunPendingInstallOnExit());
        if (changedAfterSigning)
        {
            Assert.Equal(UpdateFailure.VerificationFailed, Assert.IsType<UpdateState.Failed>(coordinator.State).Failure);
            Assert.Null(started);
        }
        else
        {
            // The installer is started silently, with exactly these flags.
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /update=1", started!.Arguments);
        }
    }

    [Fact]
    public async Task The_same_version_reads_up_to_date()
    {
        // Offering the running version, written in three parts, makes the check report up to date.
        await using var server = await UpdateServer.StartAsync(NewInstaller(), UpdateVersions.Current.ToString(3), 0);
        var (_, coordinator) = await AppAsync(server.ManifestUrl);
        var page = new UpdatesSettingsViewModel(coordinator, a => a(), NullLogger<UpdatesSettingsViewModel>.Instance);

        await page.CheckNowCommand.ExecuteAsync(null);
        Assert.IsType<UpdateState.UpToDate>(coordinator.State);
        Assert.False(page.HasOffer);
        Assert.Equal("You have the newest version.", page.StatusText);
    }

    [Fact]
    public async Task Whats_new_opens_once_after_the_stored_last_run_version_changes()
    {
        var (app, coordinator) = await AppAsync("http://127.0.0.1:9/latest.json");
        await coordinator.SetAutomaticChecksAsync(false);
        // An older stored last-run version makes the current version count as just updated.
        await app.GetRequiredService<IUpdateSettingsStore>().SetAsync("update_last_run_version", "0.0.1", default);
        var page = new UpdatesSettingsViewModel(coordinator, a => a(), NullLogger<UpdatesSettingsViewModel>.Instance);
        var shown = new List<Version>();
        page.JustUpdated += (_, v) => shown.Add(v);
        var lifecycle = new UpdateLifecycle(coordinator, page, true, () => { }, a => a(), NullLogger.Instance);

        // Over two starts JustUpdated fires only once, carrying the current version.
        await lifecycle.StartAsync();
        await lifecycle.StartAsync();
        Assert.Equal([UpdateVersions.Current], shown);
        Assert.NotEmpty(WhatsNewWindow.LinesOf(ReleaseNotes.Current));
    }

    /// <summary>
    /// A temp installer of 200,000 random bytes; only its hash matters to the tests.
    /// </summary>
    private static string NewInstaller()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sybevel-setup-").FullName, "Sybevel-Setup.exe");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(200_000));
        return path;
    }

    /// <summary>Program's services on a fresh data folder, the update URL pointed at <paramref name="manifestUrl"/>.</summary>
    private static async Task<(IServiceProvider App, UpdateCoordinator Coordinator)> AppAsync(string manifestUrl)
    {
        // Both variables are set for the build and the schema creation, then cleared in finally.
        Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, Directory.CreateTempSubdirectory("sybevel-update-").FullName);
        Environment.SetEnvironmentVariable(ManifestUpdateSource.UrlOverrideVariable, manifestUrl);
        try
        {
            var app = Program.BuildServices();
            await app.GetRequiredService<ISqliteStore>().EnsureSchemaUpToDateAsync();
            return (app, app.GetRequiredService<UpdateCoordinator>());
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, null);
            Environment.SetEnvironmentVariable(ManifestUpdateSource.UrlOverrideVariable, null);
        }
    }

    /// <summary>
    /// A coordinator on the app's settings store, using the given source and installer and the
    /// current version.
    /// </summary>
    private static UpdateCoordinator Coordinator(IServiceProvider app, IUpdateSource source, IUpdateInstaller installer) =>
        new(source, installer, app.GetRequiredService<IUpdateSettingsStore>(), () => false,
            TimeProvider.System, UpdateVersions.Current, TimeSpan.FromMilliseconds(10), NullLogger.Instance);

    /// <summary>
    /// A handler that answers every request with 200 and the given body.
    /// </summary>
    private sealed class Reply(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
}
