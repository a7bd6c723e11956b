using System.Globalization;
using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The words in Indie's mouth, and their rules as plain functions a test can hit.
///
/// TONE: plain, kind, short — a person spelling it out, not a system talking, and never a
/// guilt trip.
/// </summary>
public static class CompanionLines
{
    /// <summary>What the companion asks while it rests.</summary>
    public const string RestQuestion = "What should I find for you?";

    /// <summary>
    /// The framing says "the examples are ready" only while the examples folder has been read
    /// and every other folder is still unread.
    /// </summary>
    public const string StillReading = "Still reading your folders. You can search already.";
    public const string StillReadingExamplesReady = "Still reading your folders. The examples are ready.";
    public const string DoneReading = "Done. I have read your folders.";

    /// <summary>
    /// The pull through, folded into the one line of words above the answer. Same words a
    /// toast used to say, once per visit.
    /// </summary>
    public const string ResultsHint = " The right side shows where it matched.";

    public const string Angry = "Easy. I am right here.";
    public const string SearchFailed = "I could not search just now. Try again.";

    public const string AllFolders = "all folders";

    /// <summary>
    /// "I found {n} {file|files} in {scope label}."
    /// </summary>
    public static string Found(int count, string? scopeLabel)
    {
        string noun = count == 1 ? "file" : "files";
        return $"I found {count} {noun} in {Where(scopeLabel)}.";
    }

    /// <summary>
    /// The scoped miss, said in the same voice as Found — the scope label is the only thing
    /// allowed to change between a hit and a miss, because it is the whole mechanism.
    /// </summary>
    public static string NothingFound(string? scopeLabel) =>
        $"I could not find that in {scopeLabel ?? "any of your folders"}. Try other words.";

    /// <summary>
    /// The miss — said in the same voice as Found, because it is the same mechanism.
    ///
    /// <paramref name="stillReading"/> is true while the scan is still going. A miss then is not
    /// an answer, so it does not claim to be.
    /// </summary>
    public static string NoResults(string? scopeLabel, bool stillReading) =>
        stillReading ? NothingFoundYet : NothingFound(scopeLabel);

    public const string NothingFoundYet =
        "I could not find that yet. I am still reading your folders.";

    public static string AskIn(string? scopeLabel) =>
        $"What should I find in {Where(scopeLabel)}?";

    /// <summary>The search box's placeholder — isn't spoken, so it carries no terminal dot.</summary>
    /// <param name="ai">Whether the loaded embedder understands meaning. Telling someone to
    /// "describe the file" when only words can match sends them to a box that answers nothing.</param>
    public static string Placeholder(string? scopeLabel, bool ai = true)
    {
        string hint = ai ? "Describe the file" : "Type words from the file";
        return scopeLabel is null ? hint : $"{hint}. I will look in {scopeLabel}";
    }

    private static string Where(string? scopeLabel) => scopeLabel ?? AllFolders;

    /// <summary>
    /// The thinking pauses, beat for beat — the pause is the message, so the timing lives here
    /// where a test can read it: 120ms lead, 42ms per glyph, and a full 320ms breath after
    /// every sentence mark.
    /// </summary>
    public static IReadOnlyList<TimeSpan> TypingDelays(string text)
    {
        var delays = new TimeSpan[text.Length];
        for (int k = 0; k < text.Length; k++)
        {
            // Each delay is the wait before its own glyph, so the pause lands on the glyph after
            // the mark. "Hi. Go" gives 120, 42, 42, 320, 42, 42. Commas earn the 320 pause as
            // well.
            delays[k] = k == 0
                ? TimeSpan.FromMilliseconds(120)
                : TimeSpan.FromMilliseconds(
                    text[k - 1] is '.' or '?' or ',' ? 320 : 42);
        }
        return delays;
    }

    /// <summary>
    /// "Found in all folders · N outside" — the number of all-folder hits that live outside
    /// the user's own search scope, so the win they did not ask for is named.
    /// </summary>
    public static int CountOutside(IEnumerable<SearchResult> allFolderHits, string scopePath) =>
        allFolderHits.Count(h => !PathScope.Contains(scopePath, h.FilePath));

    /// <summary>
    /// What made this result show up — plain words, never score jargon. Null when neither path
    /// fired, which the UI reads as "render no badge", never "Found by nothing" (the label
    /// was the only chrome on an otherwise chrome-free row).
    /// </summary>
    public static string? MatchLabel(bool keyword, bool ai) =>
        (keyword, ai) switch
        {
            (true, true) => "Found by AI and keyword",
            (true, false) => "Found by keyword",
            (false, true) => "Found by AI",
            (false, false) => null,
        };

    /// <summary>"28 Mar 2026" — when the file was last saved, day first, in invariant form.</summary>
    public static string Date(DateTime value) => value.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>"12,847 files" — or "1 file".</summary>
    public static string FileCount(int count) =>
        count == 1 ? "1 file" : $"{count.ToString("N0", CultureInfo.InvariantCulture)} files";

    /// <summary>
    /// How fresh the index behind this folder is, in the same flat words the reader sees about
    /// their own files: when it was last brought up to date, or that Sybevel is working on it
    /// right now. A root that has never been read yet (Waiting) counts as indexing now — the
    /// words say what is true, not what the internal state machine's middle gear calls it.
    /// </summary>
    public static string Freshness(FolderNode node, DateTimeOffset now) => node.Status switch
    {
        FolderStatus.Indexing or FolderStatus.Waiting => "indexing now",
        FolderStatus.Paused => "reading paused",
        FolderStatus.Failed => "could not be read",
        _ when node.LastUpdated is { } synced => $"up to date · updated {Ago(now - synced)}",
        _ => "up to date",
    };

    /// <summary>Mid-work: a busy screen must not offer to start a second reading.</summary>
    public static bool IsBusy(FolderNode node) =>
        node.Status is FolderStatus.Waiting or FolderStatus.Indexing;

    /// <summary>"4 min ago" / "3 hours ago" / "yesterday" / "12 days ago" — a rough age only.</summary>
    internal static string Ago(TimeSpan span)
    {
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        // Casts truncate, so 59 seconds is "just now", 90 minutes is "1 hour ago", and 47 hours is
        // "yesterday". A negative span, such as a timestamp in the future, reads "just now".
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        if (span < TimeSpan.FromDays(1))
        {
            int hours = (int)span.TotalHours;
            return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
        }
        int days = (int)span.TotalDays;
        return days == 1 ? "yesterday" : $"{days} days ago";
    }

    /// <summary>
    /// True while a folder's first read has not finished — the state that is not the user's
    /// fault and needs the user's certainty.
    /// </summary>
    public static bool IsNewAndUnread(FolderNode root) =>
        !root.LastUpdated.HasValue
        && root.Status is FolderStatus.Waiting or FolderStatus.Indexing or FolderStatus.Failed;

    /// <summary>
    /// The reading line while any root's first read is unfinished; null once every root has
    /// been read.
    /// </summary>
    public static string? ReadingLine(
        IReadOnlyList<FolderNode> roots, string? examplesPath) =>
        roots.Any(IsNewAndUnread)
            ? (examplesPath != null
                && roots.FirstOrDefault(r => SamePath(r.Path, examplesPath)) is
                    { Status: FolderStatus.Idle, LastUpdated: not null } examples
                && roots.All(r => r == examples || r.LastUpdated is null)
                    ? StillReadingExamplesReady
                    : StillReading)
            : null;

    /// <summary>
    /// Trailing separators and case are ignored, so "C:\Ex\" matches "c:\ex". Separators inside the
    /// path must match exactly.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(
            a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
