using Sybevel.App.Services;
using Sybevel.App.Services.FolderTree;

namespace Sybevel.App.ViewModels;

/// <summary>A row in the popover's folder list. It offers to open that folder in File Explorer and,
/// for a failed one, to read it again, and Remove asks first.</summary>
public sealed class FolderRowViewModel
{
    public FolderRowViewModel(FolderNode node, DateTimeOffset now, InlineConfirm removeConfirm)
    {
        Path = node.Path;
        Name = node.Name;
        FileCount = node.FileCount;
        FilesText = StatusBarText.Count(node.FileCount);
        StatusText = StatusOf(node);
        LastUpdatedText = UpdatedOf(node, now);
        DetailText = DetailOf(node, now);
        // A waiting folder counts as busy, just like one that is being read.
        IsBusy = node.Status is FolderStatus.Waiting or FolderStatus.Indexing;
        IsPaused = node.Status == FolderStatus.Paused;
        IsFailed = node.Status == FolderStatus.Failed;
        // An absent error becomes an empty string, so the binding always has text.
        ErrorText = node.ErrorText ?? "";
        RemoveConfirm = removeConfirm;
    }

    public string Path { get; }
    public string Name { get; }
    public int FileCount { get; }

    /// <summary>The count alone, for the column the popover calls Files.</summary>
    public string FilesText { get; }

    public string StatusText { get; }
    public string LastUpdatedText { get; }

    /// <summary>"5 files, updated 4 minutes ago" for the Status column; while the folder is
    /// being read it is just the count.</summary>
    public string DetailText { get; }

    public bool IsBusy { get; }
    public bool IsPaused { get; }
    public bool IsFailed { get; }
    public string ErrorText { get; }
    public InlineConfirm RemoveConfirm { get; }

    // Automation names: a screen reader reads "Open Invoices in File Explorer", not the bare
    // "Open".
    public string OpenName => "Open " + Name + " in File Explorer";
    public string ReadAgainName => "Read " + Name + " again";
    public string RemoveName => "Remove " + Name;

    internal static string StatusOf(FolderNode node) => node.Status switch
    {
        FolderStatus.Indexing => node.Discovered > 0
            ? $"Reading, {Math.Clamp(node.Indexed * 100L / node.Discovered, 0L, 100L)}%"
            : "Reading",
        FolderStatus.Waiting => "Waiting",
        FolderStatus.Paused => "Paused",
        FolderStatus.Failed => "Could not read",
        _ => "Ready"
    };

    internal static string UpdatedOf(FolderNode node, DateTimeOffset now) =>
        node.Status == FolderStatus.Indexing
            ? "now"
            : node.LastUpdated is not { } updated ? "Not yet" : Capitalise(StatusBarText.Ago(updated, now));

    internal static string DetailOf(FolderNode node, DateTimeOffset now)
    {
        // Only a count of exactly one takes the singular. Every other count, zero included, says
        // "files".
        var count = node.FileCount == 1
            ? "1 file"
            : StatusBarText.Count(node.FileCount) + " files";
        // While the folder is being read, or if it has never been updated, only the count is
        // shown.
        if (node.Status == FolderStatus.Indexing || node.LastUpdated is not { } updated) return count;
        return count + ", updated " + StatusBarText.Ago(updated, now);
    }

    /// <summary>"Remove X from Sybevel? Its n files leave the results, but the files on this PC are not
    /// touched." Built in one place so the confirmation cannot drift from what the app does.</summary>
    internal static string RemoveText(string name, int files)
        => $"Remove {name} from Sybevel? Its {StatusBarText.Count(files)} files leave the results, but the files on this PC are not touched.";

    /// <summary>
    /// An empty string is returned unchanged, and only the first character is raised.
    /// </summary>
    private static string Capitalise(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
