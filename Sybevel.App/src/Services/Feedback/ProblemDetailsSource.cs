using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services.ImproveReport;
using Sybevel.App.ViewModels;
using Sybevel.Engine.Licensing;
using Sybevel.Engine.Scanned;
using Sybevel.Engine.Storage;

namespace Sybevel.App.Services.Feedback;

/// <summary>
/// Gathers what a Problem report carries beyond the two fields and the system
/// description: plain facts about the machine and the index, tidied log lines that
/// say what the app was doing, and the prose a crash adds.
/// </summary>
public sealed class ProblemDetailsSource : IProblemDetailsSource
{
    private readonly ILibraryQueries _library;
    private readonly ILicenseState _license;
    private readonly IScannedReadingStatus _scanned;
    private readonly IPcFacts _pc;
    private readonly string _logsDirectory;
    private readonly ILogger<ProblemDetailsSource> _log;

    /// <summary>Longest a single detail line may run.</summary>
    internal const int MaxFactChars = 200;

    /// <summary>
    /// How many distinct types get named before the rest are summed into one.
    /// </summary>
    private const int MaxTypesNamed = 6;

    private const int MaxGpus = 4;

    public ProblemDetailsSource(
        ILibraryQueries library,
        ILicenseState license,
        IScannedReadingStatus scanned,
        IPcFacts pc,
        string logsDirectory,
        ILogger<ProblemDetailsSource> log)
    {
        _library = library;
        _license = license;
        _scanned = scanned;
        _pc = pc;
        _logsDirectory = logsDirectory;
        _log = log;
    }

    public async Task<ProblemDetails> CollectAsync(CancellationToken ct = default)
    {
        IReadOnlyList<RootFolderSummary> folders;
        try
        {
            folders = await _library.GetFolderSummariesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Problem report: folder counts could not be read.");
            // An empty list makes the folder facts read "None" and gives the log excerpt no folder
            // names to leave out. Cancellation still propagates.
            folders = [];
        }
        // The index may not have been built yet; its facts then read as unknown.
        IndexStats? stats = null;
        SkippedFilesReport? skipped = null;
        try
        {
            stats = await _library.GetIndexStatsAsync(ct).ConfigureAwait(false);
            // If this read fails, the stats already read are kept and only the skipped files read
            // as Unknown, because stats is assigned before the second call.
            skipped = await _library.GetSkippedFilesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Problem report: index facts could not be read.");
        }
        // Read once, so AI progress, Search and Licence all describe the same snapshot.
        var license = _license.Current;

        var facts = new List<KeyValuePair<string, string>>
        {
            new("Windows", Safe(() => WindowsName(_pc.WindowsBuild, RuntimeInformation.OSArchitecture.ToString()))),
            new("Memory", Safe(() => _pc.RamGb > 0
                ? $"{_pc.RamGb} GB installed"
                : $"{GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024d / 1024 / 1024:0.#} GB"
            )),
            new("Processor", Safe(() => Processor(_pc.Cpu))),
            new("Graphics", Safe(() => Graphics(_pc.Gpus))),
            new("Folders", FolderCounts(folders)),
            new("Drives", Safe(() => Drives(folders, _pc.DriveType)))
        };

        facts.Add(new("File types", stats is null ? "Unknown" : FileTypes(stats.FileTypes)));
        facts.Add(new("Index size", IndexSize()));
        facts.Add(new("Passages", stats is null ? "Unknown" : N(stats.Passages)));
        facts.Add(new("AI progress", stats is null ? "Unknown" : AiProgress(stats, license.IsProUnlocked)));
        facts.Add(new("Could not search", skipped is null ? "Unknown" : CouldNotSearch(skipped)));
        facts.Add(new("Scanned files waiting", _scanned.FilesLeft.ToString("N0", CultureInfo.InvariantCulture)));
        facts.Add(new("Scanned pages read", stats is null ? "Unknown" : N(stats.ScannedPagesRead)));
        facts.Add(new("Biggest read", stats is null ? "Unknown" : Run(stats.BiggestRead)));
        facts.Add(new("Last read", stats is null ? "Unknown" : Run(stats.LastRead)));
        facts.Add(new("Search", license.IsProUnlocked ? "AI on" : "Keyword only"));
        facts.Add(new("Licence", Licence(license)));
        facts.Add(new("App language", Safe(() => _pc.UiLanguage == "ar" ? "Arabic" : "English")));

        // Applied after every fact is added, so none escapes the limit. A 250-character value
        // keeps 199 characters plus an ellipsis, 200 in all.
        facts = facts.Select(f => new KeyValuePair<string, string>(f.Key, Cut(f.Value))).ToList();

        var names = PrivateNames(folders).ToList();
        string lines;
        try
        {
            // The token given to Task.Run only stops the read from starting. A failed read leaves
            // the excerpt empty, but the facts are still returned.
            lines = await Task.Run(() => LogExcerpt.Read(_logsDirectory, names), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Problem report: the activity records could not be read.");
            lines = "";
        }
        return new ProblemDetails(facts, lines);
    }

    /// <summary>
    /// How many folders are indexed and how many files in all. Two branches, because
    /// pluralising one would read "1 folders" and a report advertising its own bad
    /// English is not an improvement.
    /// </summary>
    internal static string FolderCounts(IReadOnlyList<RootFolderSummary> folders)
        => folders.Count switch
        {
            0 => "None",
            1 => $"1 folder, {N(folders[0].FileCount)} files",
            _ => $"{folders.Count} folders, {folders.Sum(f => f.FileCount).ToString("N0", CultureInfo.InvariantCulture)} files",
        };

    /// <summary>
    /// Windows names itself by build number, and bug reports diagnose by the same
    /// build numbers.
    /// </summary>
    internal static string WindowsName(string build, string architecture)
    {
        var parts = build.Split('.');
        var buildNumber = parts.Length >= 3 && int.TryParse(parts[2], NumberStyles.None,
            CultureInfo.InvariantCulture, out var r) ? r : 0;
        // The third dotted part is the build, and 22000 and above reads as Windows 11.
        // "10.0.22631" gives "Windows 11 (build 22631), X64". A build string that does not parse
        // is shown whole.
        var name = buildNumber >= 22000 ? "Windows 11" : buildNumber > 0 ? "Windows 10" : "Windows";
        return buildNumber > 0 ? $"{name} (build {buildNumber}), {architecture}" : $"{name} {build}, {architecture}";
    }

    /// <summary>“AMD Ryzen 7 5800, 16 threads, AVX2 AVX512” — speed is left out:
    /// it reads back in the name.</summary>
    internal static string Processor(CpuReport cpu)
        => $"{cpu.Name}, {cpu.Threads} threads" + (cpu.Features.Count > 0 ? ", " + string.Join(' ', cpu.Features) : "");

    /// <summary>
    /// Only the first four adapters are listed, and a VRAM of zero or less shows the name alone.
    /// </summary>
    internal static string Graphics(IReadOnlyList<GpuReport> gpus)
        => gpus.Count == 0
            ? "None found"
            : string.Join("; ", gpus.Take(MaxGpus).Select(g =>
                g.VramGb > 0 ? $"{g.Name} ({g.VramGb.ToString("0.#", CultureInfo.InvariantCulture)} GB)" : g.Name));

    /// <summary>
    /// What kind of drives hold the indexed folders, and how many files each kind holds.
    /// </summary>
    internal static string Drives(IReadOnlyList<RootFolderSummary> folders, Func<string, string> driveType)
    {
        if (folders.Count == 0)
        {
            return "None";
        }
        var byDrive = folders
            .GroupBy(f => driveType(Path.GetPathRoot(f.Path) ?? f.Path))
            .Select(g => (Type: g.Key, Files: g.Sum(f => f.FileCount)))
            .OrderByDescending(k => k.Files);
        return string.Join(", ", byDrive.Select(k => $"{k.Type} {N(k.Files)} files"));
    }

    /// <summary>The file types actually read: each one's name and how many files carry it.</summary>
    /// <remarks>
    /// At most <see cref="MaxTypesNamed"/> are named; the rest collapse into one
    /// entry with their count and total files, so a long list stays short.
    /// </remarks>
    internal static string FileTypes(IReadOnlyList<ExtensionCount> types)
    {
        if (types.Count == 0)
        {
            return "None";
        }
        // The first six are named in the order given, with the leading dot trimmed, so ".pdf" with
        // 1234 files shows "pdf 1,234". With eight types, the last two become "2 other types" and
        // their file total.
        var named = types.Take(MaxTypesNamed).Select(t => $"{t.Extension.TrimStart('.')} {N(t.Files)}");
        var rest = types.Skip(MaxTypesNamed).ToList();
        return string.Join(", ", rest.Count == 0
            ? named
            : named.Append($"{rest.Count} other types {N(rest.Sum(t => t.Files))}"));
    }

    /// <summary>
    /// How far the AI has got through the passages, or that it is off.
    /// </summary>
    internal static string AiProgress(IndexStats s, bool aiOn)
    {
        if (!aiOn)
        {
            return "AI off";
        }
        // Zero passages would divide by zero, so that case gets its own wording. 250 of 1,000
        // shows "(25%)".
        return s.Passages == 0
            ? "Nothing to read yet"
            : $"{N(s.PassagesWithAi)} of {N(s.Passages)} passages ({100d * s.PassagesWithAi / s.Passages:0}%)";
    }

    internal static string CouldNotSearch(SkippedFilesReport r)
    {
        var parts = r.Groups.Select(g => Reason(g.Reason) + " " + N(g.Paths.Count)).ToList();
        if (r.UnsupportedCount > 0)
        {
            parts.Add("unsupported type " + N(r.UnsupportedCount));
        }
        return parts.Count > 0 ? string.Join(", ", parts) : "None";
    }

    /// <summary>A skip group's key, in words.</summary>
    private static string Reason(SkipReason r) => r switch
    {
        SkipReason.NoText => "no text",
        SkipReason.PasswordProtected => "password",
        SkipReason.TooLarge => "too large",
        SkipReason.CouldNotRead => "could not read",
        SkipReason.FailedThisScan => "failed last time",
        SkipReason.CloudOnly => "online only",
        _ => r.ToString(),
    };

    /// <summary>How a read went, in one line.</summary>
    internal static string Run(IndexRun? run)
    {
        if (run is null)
        {
            return "None yet";
        }
        var started = DateTimeOffset.FromUnixTimeSeconds(run.StartedAt).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (run.CompletedAt is not { } end)
        {
            return $"{N(run.FilesRead)} files so far, {run.Status}, started {started}";
        }
        // A completion stamped before the start counts as zero seconds, which also skips the rates
        // below.
        var seconds = Math.Max(0, end - run.StartedAt);
        var line = N(run.FilesRead) + " files in " + Duration(seconds);
        if (run.FilesRead > 0 && seconds > 0)
        {
            // Both guards keep these divisions off zero. 600 files in 300 s gives "120 a minute,
            // 0.5 s each".
            line += $", {(run.FilesRead * 60d / seconds).ToString("0", CultureInfo.InvariantCulture)} a minute, {((double)seconds / run.FilesRead).ToString("0.##", CultureInfo.InvariantCulture)} s each";
        }
        if (run.Failed > 0)
        {
            line += ", " + N(run.Failed) + " failed";
        }
        if (run.Status != "completed")
        {
            line += ", " + run.Status;
        }
        return line + ", " + started;
    }

    /// <summary>
    /// Under 90 s shows seconds, under 90 minutes shows rounded minutes, and anything longer shows
    /// hours and minutes. 200 gives "3 min" and 5400 gives "1 h 30 min". Math.Round sends halves to
    /// even, so 150 gives "2 min".
    /// </summary>
    internal static string Duration(long seconds) =>
        seconds < 90 ? $"{seconds} s"
        : seconds < 60 * 90 ? $"{Math.Round(seconds / 60.0)} min"
        : $"{seconds / 3600} h {seconds % 3600 / 60} min";

    /// <summary>
    /// Invariant culture keeps the separators the same on every machine, so 1234567 gives
    /// "1,234,567".
    /// </summary>
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>Every fact is a fragment after a colon; an unbounded one would
    /// crowd the report.</summary>
    private static string Cut(string value) =>
        value.Length <= MaxFactChars ? value : value[..(MaxFactChars - 1)] + "…";

    /// <summary>
    /// Any exception, cancellation included, becomes "Unknown", so one unreadable fact does not
    /// stop the report.
    /// </summary>
    private string Safe(Func<string> read)
    {
        try { return read(); }
        catch (Exception ex)
        {
            _log.LogInformation(ex, "Problem report: a PC fact could not be read.");
            return "Unknown";
        }
    }

    /// <summary>
    /// Tiers other than Trial and Pro are told apart by whether the trial was used.
    /// </summary>
    internal static string Licence(LicenseSnapshot s) => s.Tier switch
    {
        LicenseTier.Trial => $"Trial, {s.TrialDaysRemaining} days left",
        LicenseTier.Pro => "Paid",
        _ => s.TrialConsumed ? "Trial ended" : "No key",
    };

    /// <summary>
    /// Names that must never leave the machine: the account, the computer and the
    /// folders in the library. They are handed to the log excerpt so it can leave them out.
    /// </summary>
    internal static IEnumerable<string> PrivateNames(IReadOnlyList<RootFolderSummary> folders)
        => new[] { Environment.UserName, Environment.MachineName }
            .Concat(folders.SelectMany(f => SplitPath(f.Path)))
            .Concat(folders.SelectMany(f => f.SubFolders.Select(s => s.Name)));

    /// <summary>
    /// Drive parts such as "D:" end in a colon and are dropped, so "D:\Work\Plans" yields "Work"
    /// and "Plans". Duplicates are not removed.
    /// </summary>
    private static IEnumerable<string> SplitPath(string path)
        => path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
               .Where(p => !p.EndsWith(':'));

    private string IndexSize()
    {
        try
        {
            return StatusBarText.Size(_library.GetIndexSizeBytes());
        }
        catch (Exception ex)
        {
            _log.LogInformation(ex, "Problem report: index size unknown.");
            return "Unknown";
        }
    }
}
