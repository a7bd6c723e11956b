using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Input;
using Sybevel.App.Services;
using Sybevel.App.Services.QuickSearch;
using Sybevel.App.Services.Update;

namespace Sybevel.Tests.App;

public class AppServicesTests
{
    [Fact]
    public async Task A_second_launch_finds_the_first_and_asks_it_to_show()
    {
        var name = SingleInstanceGuard.MutexNameFor(Directory.CreateTempSubdirectory("sybevel-one-").FullName);
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var first = SingleInstanceGuard.TryAcquire(name, TimeSpan.Zero);
        Assert.NotNull(first);
        using var listener = SingleInstanceGuard.ListenForShow(name, () => shown.TrySetResult());

        // The mutex is held (by another thread here, as by another process), so a second launch
        // only gets to signal.
        SingleInstanceGuard? second = null;
        var launch = new Thread(() => second = SingleInstanceGuard.TryAcquire(name, TimeSpan.Zero));
        launch.Start();
        launch.Join();
        Assert.Null(second);
        // The listener starts on the pool; under a loaded machine its pipe may come up after the
        // first one-second connect.
        Assert.True(await Task.Run(() => SpinWait.SpinUntil(() => SingleInstanceGuard.SignalShow(name), TimeSpan.FromSeconds(10))));
        await shown.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void Only_a_manifest_signed_with_the_update_key_is_believed()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var parser = new SignedManifestParser(new UpdateSignatureVerifier([Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())]));
        var payload = Encoding.UTF8.GetBytes(
            $$"""{"version":"9.1.0","url":"https://updates.test/Sybevel-Setup-9.1.0.exe","sha256":"{{new string('a', 64)}}","notes":"n"}""");
        string Envelope(byte[] body, byte[] sig) =>
            $$"""{"payload":"{{Base64Url.EncodeToString(body)}}","sig":"{{Base64Url.EncodeToString(sig)}}"}""";
        var sig = key.SignData(payload, HashAlgorithmName.SHA256);

        var good = parser.Parse(Envelope(payload, sig), "https://updates.test/latest.json", new Version(1, 0));
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, good.Status);
        Assert.Equal(new Version(9, 1, 0, 0), good.Info!.Version);

        var tampered = (byte[])payload.Clone();
        tampered[^3] ^= 1;
        Assert.Equal(UpdateCheckStatus.Unreachable,
            parser.Parse(Envelope(tampered, sig), "https://updates.test/latest.json", new Version(1, 0)).Status);
        // The key built into the app did not sign it either.
        Assert.False(new UpdateSignatureVerifier().IsSigned(payload, sig));
    }

    [Fact]
    public void Shortcuts_read_back_and_only_safe_ones_pass()
    {
        var combo = HotkeyCombo.FromKey(Key.K, KeyModifiers.Control | KeyModifiers.Alt)!;
        Assert.Equal("ctrl+alt+k", combo.Id);
        Assert.Equal(["Ctrl", "Alt", "K"], HotkeyPresets.Find(combo.Id).Keys);
        Assert.True(combo.IsSafeAsGlobal);
        Assert.False(HotkeyCombo.FromKey(Key.K, KeyModifiers.Shift)!.IsSafeAsGlobal);
        Assert.True(HotkeyCombo.FromKey(Key.L, KeyModifiers.Meta)!.IsReservedBySystem);
        Assert.Null(HotkeyCombo.FromKey(Key.Enter, KeyModifiers.Control | KeyModifiers.Shift));
        Assert.Equal("Ctrl+Shift+Space", HotkeyPresets.Find("not a shortcut").Label);
    }
}
