using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Sybevel.App.Services.Update;

/// <summary>
/// Downloads the official installer, proves it is signed by VALLERA TECH. and is the file the
/// manifest named, and starts it.
/// </summary>
public sealed class UpdateInstaller : IUpdateInstaller
{
    /// <summary>The only publisher whose signed installer this build will run.</summary>
    public const string TrustedPublisher = "VALLERA TECH.";
    /// <summary>
    /// 300 MiB, that is 314,572,800 bytes.
    /// </summary>
    private const long DefaultMaxBytes = 300L * 1024 * 1024;

    /// <summary>
    /// PrepareAsync and the start-up sweep delete this whole folder, so it must hold nothing but
    /// update downloads.
    /// </summary>
    public static string DownloadFolder { get; } =
        Path.Combine(Path.GetTempPath(), "Sybevel-Update");

    /// <summary>Deletes whatever an earlier run left in the download folder.</summary>
    public static void CleanUpDownloads() => TryDelete(DownloadFolder);

    /// <summary>
    /// Static, so every instance made through the public constructor shares one handler and its
    /// connection pool.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        UseCookies = false,
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
    })
    {
        // No overall cap: any fixed ceiling would cut a good download off on a slow
        // connection. What says "stuck" is no bytes flowing, and DownloadAsync's per-read
        // stall timeout says exactly that, whatever the size.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Measured between chunks, not over the whole download.
    /// </summary>
    private static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly Func<string, Version, bool> _isInstallerFor;
    /// <summary>
    /// Null skips the signature step. The public constructor passes null only when
    /// RequireAuthenticode is false.
    /// </summary>
    private readonly Func<string, bool>? _isOurSignature;
    private readonly string _folder;
    private readonly long _maxBytes;
    private readonly TimeSpan _stallTimeout;
    private readonly Action<ProcessStartInfo> _start;
    private readonly ILogger _logger;

    public UpdateInstaller(ILogger<UpdateInstaller> logger)
        : this(SharedHttp, IsInstallerFor,
               RequireAuthenticode ? path => AuthenticodeCheck.IsSignedBy(path, TrustedPublisher) : null,
               DownloadFolder, DefaultMaxBytes, DefaultStallTimeout, logger)
    {
    }

    internal UpdateInstaller(
        HttpClient http,
        Func<string, Version, bool> isInstallerFor,
        Func<string, bool>? isOurSignature,
        string folder,
        long maxBytes,
        TimeSpan stallTimeout,
        ILogger logger,
        Action<ProcessStartInfo>? start = null)
    {
        _http = http;
        _isInstallerFor = isInstallerFor;
        _isOurSignature = isOurSignature;
        _folder = folder;
        _maxBytes = maxBytes;
        _stallTimeout = stallTimeout;
        _logger = logger;
        // The one OS call in here, so a test can record what would have run instead of
        // launching a real process.
        _start = start ?? (info => { using var process = Process.Start(info); });
    }

    internal static bool RequireAuthenticode => true;

    /// <summary>The file description the official installer carries.</summary>
    internal const string InstallerDescription = "Sybevel Setup";

    /// <summary>
    /// The installer runs without windows or message boxes and without restarting Windows.
    /// </summary>
    internal const string SilentArguments =
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /update=1";

    /// <summary>
    /// The leading space is needed because this is appended directly to SilentArguments.
    /// </summary>
    internal const string RelaunchArgument = " /relaunch=1";

    public async Task<UpdatePreparation> PrepareAsync(
        UpdateInfo update, IProgress<double> progress, CancellationToken ct)
    {
        // A manifest with no digest cannot be verified, so it cannot be installed.
        if (string.IsNullOrWhiteSpace(update.Sha256))
        {
            // Refused before the folder is touched, so nothing is downloaded for an offer that
            // could never pass.
            return new UpdatePreparation(UpdatePrepareStatus.VerificationFailed, null);
        }

        string path;
        bool thisRelease;
        try
        {
            // Empty before filling: a previous failed download must not sit next to the new
            // one, where verification could read it by path.
            TryDelete(_folder);
            Directory.CreateDirectory(_folder);
            // The version is in the name so a leftover copy announces itself.
            path = Path.Combine(_folder, "Sybevel-Setup-" + update.Version.ToString(3) + ".exe");

            // For version 2.4.1 the file is Sybevel-Setup-2.4.1.exe.
            await DownloadAsync(update.Url, path, progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update download failed for {Version}", update.Version);
            TryDelete(_folder);
            return new UpdatePreparation(UpdatePrepareStatus.DownloadFailed, null);
        }

        // A file that cannot be read back for verification counts as failing it.
        try
        {
            // The hash reads through this handle from its start. The signature and version checks
            // then read by path while writes stay denied.
            using var held = OpenDenyingWrites(path);
            thisRelease = IsThisRelease(held, path, update);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Downloaded installer for {Version} could not be read for verification", update.Version);
            thisRelease = false;
        }

        if (!thisRelease)
        {
            _logger.LogWarning(
                "Downloaded installer for {Version} failed verification; deleted, not run.", update.Version);
            TryDelete(_folder);
            return new UpdatePreparation(UpdatePrepareStatus.VerificationFailed, null);
        }

        return new UpdatePreparation(UpdatePrepareStatus.Ready, path);
    }

    public UpdateLaunchStatus Launch(UpdateInfo update, string installerPath, bool relaunch)
    {
        try
        {
            // The full digest, signature and version check runs again here, not just at download.
            using var held = OpenDenyingWrites(installerPath);
            if (IsThisRelease(held, installerPath, update))
            {
                // The handle stays open while the installer starts, so no other process can
                // rewrite the file between this check and the moment the installer reads it.
                var arguments = relaunch ? SilentArguments + RelaunchArgument : SilentArguments;
                // UseShellExecute = false runs the file directly as an executable, with no shell
                // association involved.
                _start(new ProcessStartInfo(installerPath, arguments) { UseShellExecute = false });
                return UpdateLaunchStatus.Started;
            }
        }
        catch (Exception ex)
        {
            // An exception, whether from verification or from starting, gives LaunchFailed and
            // leaves the file in place.
            _logger.LogError(ex, "Could not start the update installer {Path}", installerPath);
            return UpdateLaunchStatus.LaunchFailed;
        }

        _logger.LogWarning(
            "Installer for {Version} changed after it was verified; deleted, not run.", update.Version);
        TryDelete(_folder);
        return UpdateLaunchStatus.VerificationFailed;
    }

    /// <summary>
    /// Opens with FileShare.Read and nothing more, so from this handle on no process can open
    /// the file for writing until it is closed. That is what makes "the bytes you verified"
    /// and "the bytes the installer reads" the same file.
    /// </summary>
    private static FileStream OpenDenyingWrites(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>
    /// HashMatches must come first: it consumes the held stream and relies on a freshly opened
    /// handle at position 0.
    /// </summary>
    private bool IsThisRelease(Stream held, string path, UpdateInfo update) =>
        // The digest the manifest named, checked against exactly the bytes about to be run,
        // then the publisher's signature, then the file's own version.
        HashMatches(held, update.Sha256)
        && (_isOurSignature is null || _isOurSignature(path))
        && _isInstallerFor(path, update.Version);

    private async Task DownloadAsync(
        string url, string path, IProgress<double>? progress, CancellationToken ct)
    {
        // Linked to the caller's token, so a cancel still stops the download; the stall timer
        // is re-armed after every chunk below.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This first arm covers the connection and the response headers.
        stall.CancelAfter(_stallTimeout);

        using var response = await _http.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
        // A non-success status throws, which PrepareAsync reports as DownloadFailed.
        response.EnsureSuccessStatusCode();

        // Checked before any of the body is read, so a response claiming more than we will
        // take is refused without filling the disk with it first.
        var declared = response.Content.Headers.ContentLength;
        // A missing length compares as false here, so it falls through to the running total in the
        // loop.
        if (declared > _maxBytes)
        {
            throw new InvalidDataException(
                $"Installer is {declared} bytes, over the {_maxBytes} limit.");
        }

        await using var source = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
        // FileMode.Create truncates anything already at the path. FileShare.None keeps other
        // openers out while writing.
        await using var target = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true);

        // 80 KiB, that is 81,920 bytes, which stays under the 85,000-byte large object heap
        // threshold.
        var buffer = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false)) > 0)
        {
            // Progress, not time: the clock is re-set after every chunk, so it only runs out
            // while nothing arrives at all.
            stall.CancelAfter(_stallTimeout);

            total += read;
            // Also for chunked responses, which carry no declared length, and for a server
            // that declares one and then sends more than it said.
            if (total > _maxBytes)
            {
                throw new InvalidDataException($"Installer passed the {_maxBytes} byte limit.");
            }

            // The write cancels only on the caller's token; the stall timer governs reads alone.
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            // With no declared length, or a declared zero, no intermediate progress is reported.
            // Example: 150 MB of 300 MB reports 0.5.
            if (declared is > 0)
            {
                progress?.Report(Math.Min(0.999, (double)total / declared.Value));
            }
        }

        // Sent only after the whole body is written; the coordinator reads this 1 as the switch to
        // Verifying.
        progress?.Report(1);
    }

    /// <summary>Compares a streamed SHA-256 to a lowercase-or-uppercase hex digest.</summary>
    private static bool HashMatches(Stream stream, string expectedHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex))
        {
            return false;
        }

        // ToHexString yields uppercase. The ignore-case compare and Trim accept either case and
        // surrounding whitespace in the manifest.
        var actualHex = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(actualHex, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the identity a downloaded file carries: its file description and its file
    /// version. False when the file cannot be read or does not match.
    /// </summary>
    internal static bool IsInstallerFor(string path, Version version)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return IsExpectedIdentity(info.FileDescription, info.FileVersion, version);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Both have to agree. The description alone would accept any installer that chose to
    /// name itself this, and the version alone is an ordinary number anyone compiled anything
    /// with.
    /// </summary>
    internal static bool IsExpectedIdentity(string? description, string? fileVersion, Version expected) =>
        string.Equals(description?.Trim(), InstallerDescription, StringComparison.Ordinal)
        && Version.TryParse(fileVersion?.Trim(), out var actual)
        && UpdateVersions.Normalize(actual) == UpdateVersions.Normalize(expected);

    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                // Recursive: the folder and everything in it go, not just the installer.
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception)
        {
            // Best effort: a stubborn temp file must not fail the update itself.
        }
    }
}
