using System.Globalization;
using System.Linq;
using Sybevel.App.Services.FolderTree;
using Sybevel.Engine.Storage;

namespace Sybevel.App.ViewModels;

/// <summary>
/// <c>StatusBarText</c> — the status bar's strings, made with the numbers passed in, fixed in
/// English. A folder row's status word ("indexing" / "18,204") and the bottom bar's word for the
/// same moment stay one thing because both are made here.
/// </summary>
public static class StatusBarText
{
    /// <summary>One value, counted with commas: 18204 files → "18,204".</summary>
    public static string Count(int n) => n.ToString("N0", En);

    /// <summary>The truth line — "4 folders · 29,843 files". Zero folders is its own sentence, never "0 folders".</summary>
    public static string Summary(int folders, int files)
        => folders == 0 ? "No folders yet" : Plural(folders, "folder") + " · " + Plural(files, "file");

    /// <summary>
    /// The column segment for ONE folder row: <c>18,204</c>, or — while the folder is indexing and
    /// <see cref="FolderNode.Discovered"/> is known — <c>18,204 / 29,843</c>.
    /// </summary>
    public static string SegmentCount(FolderNode f)
        => f.Status == FolderStatus.Indexing && f.Discovered > 0
            ? Count(f.Indexed) + " / " + Count(f.Discovered)
            : Count(f.FileCount);

    /// <summary>
    /// The bottom bar's right status — ONE word, never a progress line: failed folders first, then
    /// the pause, then the indexing folder (else a waiting one), then the scanned-page reading.
    /// The empty result is only for no folders at all.
    /// </summary>
    public static string RightStatus(System.Collections.Generic.IReadOnlyList<FolderNode> roots, bool paused, int scannedLeft = 0)
    {
        // Failures outrank the pause and any active folder, so a failed folder stays visible while
        // reading is paused.
        var failed = roots.Where(r => r.Status == FolderStatus.Failed).ToList();
        if (failed.Count == 1)
            return "Could not index " + failed[0].Name;
        if (failed.Count > 1)
            return $"Could not index {failed.Count} folders";
        // The bottom bar follows the pause toggle before naming any folder.
        if (paused)
            return "Reading paused";
        // An indexing folder beats a waiting one wherever each sits in the list; within one
        // status, list order decides.
        var active = roots.FirstOrDefault(r => r.Status == FolderStatus.Indexing)
                  ?? roots.FirstOrDefault(r => r.Status == FolderStatus.Waiting);
        if (active is not null)
            return "Indexing " + active.Name;
        // Scanned-page reading is reported only when no folder is indexing or waiting.
        if (scannedLeft > 0)
            return "Reading scanned pages · " + Plural(scannedLeft, "file") + " left";
        // The empty string is reserved for an empty list; folders with nothing pending read "All
        // up to date".
        return roots.Count > 0 ? "All up to date" : "";
    }

    /// <summary>A row's status word: a working row holds the WORD, not a count.</summary>
    /// <remarks>
    /// Any other status falls to the timestamp, or "up to date" when none is known.
    /// </remarks>
    public static string RowStatus(FolderNode f, System.DateTimeOffset now)
        => f.Status switch
        {
            FolderStatus.Indexing => "indexing",
            FolderStatus.Waiting => "waiting",
            FolderStatus.Paused => "paused",
            FolderStatus.Failed => "could not index",
            _ => f.LastUpdated is { } then ? "updated " + Ago(then, now) : "up to date",
        };

    /// <summary>The coarse age — minutes, hours, days — graded so a just-read folder is truthful to the minute.</summary>
    public static string Ago(System.DateTimeOffset then, System.DateTimeOffset now)
    {
        var span = now - then;
        // A negative span, where then is later than now, also lands here and reads "just now".
        if (span < System.TimeSpan.FromMinutes(1)) return "just now";
        // Minutes are truncated and never pluralized, so 59 min 50 s reads "59 min ago" and one
        // minute reads "1 min ago".
        if (span < System.TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        // Hours are truncated too, so 90 minutes reads "1 hour ago".
        if (span < System.TimeSpan.FromDays(1)) return Plural((int)span.TotalHours, "hour") + " ago";
        var days = (int)span.TotalDays;
        // Truncated days make 47 hours read "yesterday" and 48 hours read "2 days ago".
        return days == 1 ? "yesterday" : Plural(days, "day") + " ago";
    }

    /// <summary>An index size for a bottom bar: kilobytes rounded up up to 999 KB, one decimal under 10 MB, whole above.</summary>
    public static string Size(long bytes)
        => bytes <= 999 * 1024
            ? System.Math.Ceiling(System.Math.Max(0, bytes) / 1024.0).ToString("N0", En) + " KB"
            : (bytes / (1024.0 * 1024.0)) is var mb && mb < 10
                ? mb.ToString("0.0", En) + " MB"
                : System.Math.Round(mb).ToString("N0", En) + " MB";

    /// <summary>What the index size row says until a measure has landed.</summary>
    public const string IndexSizeNotYet = "Not measured yet";

    /// <summary>The settings Advanced facts: the figure plus the local promise.</summary>
    public static string IndexSize(long bytes) => "The index uses " + Size(bytes) + " on this PC. Nothing leaves it.";

    /// <summary>The bottom bar's count of files that cannot be searched: "1 file cannot be searched".</summary>
    public static string CannotSearch(int n) => Plural(n, "file") + " cannot be searched";

    /// <summary>
    /// The plain-types truth line: files whose content this product cannot read yet — present but
    /// not counted. Zero or less says nothing.
    /// </summary>
    public static string Unsupported(int n)
        => n switch
        {
            <= 0 => "",
            1 => "1 file is of a type Sybevel cannot read yet",
            _ => Count(n) + " files are of a type Sybevel cannot read yet",
        };

    /// <summary>
    /// The human sentence for a <see cref="SkipReason"/>, none blamed on any person and none
    /// carrying a cause; anything else reads "Could not be read".
    /// </summary>
    public static string Reason(SkipReason reason) =>
        reason switch
        {
            SkipReason.NoText => "No readable text found",
            SkipReason.PasswordProtected => "Password protected",
            SkipReason.TooLarge => "Too large to read",
            SkipReason.FailedThisScan => "Could not be read this time. It will retry.",
            // A cloud-placeholder stub: reading it would download it.
            SkipReason.CloudOnly => "Online only, not on this PC",
            _ => "Could not be read",
        };

    /// <summary>
    /// Invariant culture keeps "N0" grouping as commas and decimals as a period whatever the PC's
    /// locale, so 18204 always reads "18,204".
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    // Fixed English; only the noun's ending follows the count (never "1 folders").
    private static string Plural(int n, string noun) => n == 1 ? "1 " + noun : Count(n) + " " + noun + "s";
}
