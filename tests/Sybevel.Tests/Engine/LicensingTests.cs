/*
 * Drives the licence service against a KeyServer for each case: a key refused before any request,
 * a server refusal, an unreachable server, a token signed by the wrong key, trial activation and
 * expiry, and a paid key revoked during its refund window. Each test wires LicenseService and
 * LicenseState through KeyServer.Licensing with an in-memory store, a TestPc and a TestClock, then
 * moves the clock or changes the machine and reads a snapshot from LicenseState.RefreshAsync. Some
 * cases go through KeyEntryViewModel so the status text the app shows is checked as well.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Sybevel.App.Services.Licensing;
using Sybevel.App.ViewModels;
using Sybevel.Engine.Licensing;

namespace Sybevel.Tests.Engine;

public class LicensingTests
{
    /// <summary>
    /// All times in these tests are offsets from this fixed UTC instant.
    /// </summary>
    private static readonly DateTime Start = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>A well-formed key: 19 symbols and the check symbol that fits them.</summary>
    internal static string Key(string body19) =>
        ShortKey.Alphabet.Select(c => ShortKey.Normalize(body19 + c)).First(k => k is not null)!;

    /// <summary>Signs an activation for whatever the request names, valid for <paramref name="days"/>.</summary>
    private static Func<string, JsonNode, (int, object)> Activates(KeyServer server, TestClock clock, string type, int days) =>
        (path, body) => path == "activate"
            ? (200, new { token = server.Sign((string)body["key"]!, type, (string)body["device"]!, clock.UtcNow, clock.UtcNow.AddDays(days), ["c1", "c2"]) })
            : (404, new { });

    /// <summary>The app's key entry, as the onboarding step and the Settings card use it.</summary>
    private static async Task<KeyEntryViewModel> TypeKeyAsync(LicenseService license, LicenseState state, string key)
    {
        var entry = new KeyEntryViewModel(license, state, _ => true, NullLogger<KeyEntryViewModel>.Instance) { LicenseKey = key };
        await entry.ActivateCommand.ExecuteAsync(null);
        return entry;
    }

    [Fact]
    public async Task A_key_that_cannot_be_sent_is_refused_without_a_request()
    {
        using var server = new KeyServer();
        var pc = new TestPc("PC-1", "c1");
        var (license, _) = KeyServer.Licensing(server.Url, new MemoryLicenseStore(), pc, new TestClock(Start), server.Verifier());

        // A string that is not a well-formed key is refused as not valid before any request is
        // made.
        var typo = await license.EnterKeyAsync("SYBEVEL-ABCDE-12345");
        // An empty hardware id makes even a well-formed key unsendable; the zero request count
        // below shows both refusals happened locally.
        pc.Id = "";
        var noDevice = await license.EnterKeyAsync(Key("ABCDE12345FGHJK6789"));

        Assert.Equal(KeyRefusal.NotValid, typo.Refusal);
        Assert.Equal(KeyRefusal.DeviceUnreadable, noDevice.Refusal);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task A_refusing_server_gives_its_reason()
    {
        // Every request gets a 403; the service maps "key_already_activated" to DeviceLimit and
        // passes the server's error string on as Reason.
        using var server = new KeyServer { Answer = (_, _) => (403, new { error = "key_already_activated" }) };
        var (license, state) = KeyServer.Licensing(server.Url, new MemoryLicenseStore(), new TestPc("PC-1"), new TestClock(Start), server.Verifier());

        var result = await license.EnterKeyAsync(Key("ABCDE12345FGHJK6789"));
        // The same refusal through the view model shows the label for DeviceLimit and leaves the
        // entry locked.
        var entry = await TypeKeyAsync(license, state, Key("ABCDE12345FGHJK6789"));

        Assert.Equal(KeyEntryOutcome.Refused, result.Outcome);
        Assert.Equal(KeyRefusal.DeviceLimit, result.Refusal);
        Assert.Equal("key_already_activated", result.Reason);
        Assert.Equal(LicenseLabels.Refused(KeyRefusal.DeviceLimit), entry.Status);
        Assert.False(entry.IsUnlocked);
    }

    [Fact]
    public async Task A_server_that_cannot_be_reached_is_no_internet()
    {
        // FreePort returns a port with nothing listening, so the connection fails and the entry
        // reports no internet.
        var (license, state) = KeyServer.Licensing($"http://127.0.0.1:{KeyServer.FreePort()}/", new MemoryLicenseStore(),
            new TestPc("PC-1"), new TestClock(Start), new ActivationTokenVerifier());

        var entry = await TypeKeyAsync(license, state, Key("ABCDE12345FGHJK6789"));

        Assert.Equal("No internet connection. Connect and try again.", entry.Status);
    }

    [Fact]
    public async Task An_activation_the_embedded_key_did_not_sign_unlocks_nothing()
    {
        using var server = new KeyServer();
        var clock = new TestClock(Start);
        server.Answer = Activates(server, clock, "paid", 3650);
        var store = new MemoryLicenseStore();
        // The default verifier does not trust the test server's key, so the signed token is
        // rejected: ServerTrouble, nothing stored, nothing unlocked.
        var (license, state) = KeyServer.Licensing(server.Url, store, new TestPc("PC-1"), clock, new ActivationTokenVerifier());

        var result = await license.EnterKeyAsync(Key("ABCDE12345FGHJK6789"));

        Assert.Equal(KeyRefusal.ServerTrouble, result.Refusal);
        Assert.Null(store.Pro);
        Assert.False((await state.RefreshAsync()).IsProUnlocked);
    }

    [Fact]
    public async Task A_trial_key_unlocks_and_counts_its_days()
    {
        using var server = new KeyServer();
        var clock = new TestClock(Start);
        server.Answer = Activates(server, clock, "trial", 30);
        var (license, state) = KeyServer.Licensing(server.Url, new MemoryLicenseStore(), new TestPc("PC-1", "c1"), clock, server.Verifier());

        // Typed in lower case with spaces in place of dashes; the key entry still accepts it.
        var entry = await TypeKeyAsync(license, state, Key("ABCDE12345FGHJK6789").ToLowerInvariant().Replace("-", " "));
        // 2.5 days into a 30-day trial leaves 27.5 days, and the snapshot reports 28, so the
        // partial day is not dropped.
        clock.UtcNow = Start.AddDays(2.5);
        var snapshot = await state.RefreshAsync();

        Assert.Equal("Trial started. AI search is on. 30 days left.", entry.Status);
        Assert.True(entry.IsUnlocked);
        Assert.Equal(LicenseTier.Trial, snapshot.Tier);
        Assert.True(snapshot.IsProUnlocked);
        Assert.Equal(28, snapshot.TrialDaysRemaining);
    }

    [Theory]
    [InlineData("ended")]
    [InlineData("other pc")]
    [InlineData("clock back")]
    public async Task A_trial_locks_when_over_elsewhere_or_wound_back(string how)
    {
        using var server = new KeyServer();
        var clock = new TestClock(Start);
        server.Answer = Activates(server, clock, "trial", 30);
        var pc = new TestPc("PC-1", "c1");
        var (license, state) = KeyServer.Licensing(server.Url, new MemoryLicenseStore(), pc, clock, server.Verifier());
        await license.EnterKeyAsync(Key("ABCDE12345FGHJK6789"));
        // The refresh at day 5 shows the trial unlocked; the clock-back case then moves to day 3,
        // earlier than that refresh.
        clock.UtcNow = Start.AddDays(5);
        Assert.True((await state.RefreshAsync()).IsProUnlocked);

        switch (how)
        {
            // Day 30 is the token's exact expiry, and the trial locks at that moment.
            case "ended": clock.UtcNow = Start.AddDays(30); break;
            // Both the id and the components change, so nothing matches the signed c1 and c2.
            case "other pc": pc.Id = "PC-2"; pc.Components = ["c9"]; break;
            case "clock back": clock.UtcNow = Start.AddDays(3); break;
        }
        var snapshot = await state.RefreshAsync();

        Assert.Equal(LicenseTier.Free, snapshot.Tier);
        Assert.False(snapshot.IsProUnlocked);
        // In all three cases the trial is marked consumed as well as locked.
        Assert.True(snapshot.TrialConsumed);
    }

    [Fact]
    public async Task A_paid_key_in_its_refund_window_is_cleared_when_the_recheck_says_revoked()
    {
        using var server = new KeyServer();
        var clock = new TestClock(Start);
        var activate = Activates(server, clock, "paid", 3650);
        var keyId = "";
        // The validate recheck always answers revoked and records the key id it was sent; other
        // paths activate as usual.
        server.Answer = (path, body) =>
        {
            if (path == "validate") keyId = (string)body["keyId"]!;
            return path == "validate" ? (200, new { status = "revoked" }) : activate(path, body);
        };
        var key = Key("ABCDE12345FGHJK6789");
        // A changed board id still matches through one signed component.
        var pc = new TestPc("PC-1", "c1");
        var (license, state) = KeyServer.Licensing(server.Url, new MemoryLicenseStore(), pc, clock, server.Verifier());

        Assert.Equal(KeyEntryOutcome.ProActivated, (await license.EnterKeyAsync(key)).Outcome);
        // The id changes, but c1 still matches one signed component, so the paid key stays valid
        // below.
        pc.Id = "PC-1b";
        // Three days after activation, the key is still inside its refund window.
        clock.UtcNow = Start.AddDays(3);
        var paid = await state.RefreshAsync();
        // The recheck at open sends validate, and the revoked reply clears the stored paid token.
        await license.RefundCheckAsync(atOpen: true);
        var after = await state.RefreshAsync();

        Assert.Equal(LicenseTier.Pro, paid.Tier);
        Assert.True(paid.InRefundWindow);
        Assert.Equal(key, paid.Key);
        // The server receives the key's id, never the key itself.
        Assert.Equal(ShortKey.KeyId(key), keyId);
        Assert.Equal(LicenseTier.Free, after.Tier);
        Assert.False(after.IsProUnlocked);
    }
}
