using Microsoft.Extensions.Logging;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Depth-first directory walker that yields <see cref="IndexingTask"/> rows for
/// each supported file, skipping cloud-only placeholders, excluded paths,
/// Office lock files, and unsupported MIME types.
/// </summary>
public sealed class FileWalker : IFileWalker
{
    /// <summary>
    /// Cloud-only placeholders report these attributes; opening them would
    /// trigger a recall, so the walker skips them.
    /// </summary>
    public const FileAttributes PlaceholderAttributes =
        FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

    /// <summary>
    /// At this depth a directory's own files are still yielded; only its subdirectories are left
    /// unvisited.
    /// </summary>
    private const int MaxDepth = 128;

    private readonly IMimeTypeResolver _mime;
    private readonly ILogger<FileWalker> _logger;

    public FileWalker(IMimeTypeResolver mime, ILogger<FileWalker> logger)
    {
        _mime = mime;
        _logger = logger;
    }

    /// <summary>
    /// IgnoreInaccessible drops entries that deny access instead of throwing. Setting
    /// ReturnSpecialDirectories to false keeps "." and ".." out.
    /// </summary>
    private static readonly EnumerationOptions ShallowOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        ReturnSpecialDirectories = false,
    };

    /// <summary>
    /// Yields the files of a directory before descending into its
    /// subdirectories. Entry listings are lazy, so <paramref name="ct"/>
    /// is observed once per entry, not just once per directory. Recursion is
    /// bounded by <see cref="MaxDepth"/>; reparse points are never followed.
    /// </summary>
    public async IAsyncEnumerable<IndexingTask> WalkAsync(
        IReadOnlyList<string> roots,
        GlobMatcher exclusions,
        WalkCounters? counters = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(exclusions);
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            // A missing root is logged and skipped, and the remaining roots are still walked.
            if (!Directory.Exists(root))
            {
                _logger.LogWarning("Root path does not exist: {Root}", root);
                continue;
            }

            // An explicit stack avoids recursion in the async iterator. Pop order is
            // last-in-first-out, so sibling directories are visited in the reverse of their
            // enumeration order.
            var dirs = new Stack<(DirectoryInfo Dir, int Depth)>();
            dirs.Push((new DirectoryInfo(root), 0));

            while (dirs.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var (dir, depth) = dirs.Pop();

                if (depth < MaxDepth)
                {
                    try
                    {
                        foreach (var sub in dir.EnumerateDirectories("*", ShallowOptions))
                        {
                            // Junctions and symbolic links are not followed, so a link back to an
                            // ancestor cannot loop the walk.
                            if ((sub.Attributes & FileAttributes.ReparsePoint) == 0)
                                dirs.Push((sub, depth + 1));
                        }
                    }
                    catch (Exception ex) when (IsSkippableWalkError(ex))
                    {
                        _logger.LogDebug(ex, "Skipping unreadable directory: {Dir}", dir.FullName);
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "Max depth {Depth} reached at {Dir} — deeper content skipped.",
                        MaxDepth, dir.FullName);
                }

                // The enumerator is driven by hand because C# forbids yield return inside a try
                // that has a catch. This way a failing MoveNext can be caught while results are
                // still yielded.
                IEnumerator<FileInfo> files;
                try
                {
                    files = dir.EnumerateFiles("*", ShallowOptions).GetEnumerator();
                }
                catch (Exception ex) when (IsSkippableWalkError(ex))
                {
                    _logger.LogDebug(ex, "Skipping a directory that could not be opened: {Dir}", dir.FullName);
                    continue;
                }
                using (files)
                {
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        bool moved;
                        try { moved = files.MoveNext(); }
                        catch (Exception ex) when (IsSkippableWalkError(ex))
                        {
                            _logger.LogDebug(ex, "File enumeration aborted in {Dir}", dir.FullName);
                            // Ends only this directory. Files already yielded stand, and the walk
                            // continues with the stack.
                            break;
                        }
                        if (!moved)
                            break;
                        var file = files.Current;
                        // Names starting with "~$" are lock files. Exclusion is checked first, so
                        // excluded files are never counted.
                        if (exclusions.IsExcluded(file.FullName) || file.Name.StartsWith("~$", StringComparison.Ordinal))
                            continue;
                        var mime = _mime.ResolveFromPath(file.FullName);
                        // Unsupported files are counted before the placeholder check, so a
                        // cloud-only file with an unsupported type counts only as unsupported.
                        if (mime is null) { counters?.CountUnsupported(); continue; }

                        // Attributes come from the directory listing, so this check does not open
                        // the file and triggers no recall.
                        if ((file.Attributes & PlaceholderAttributes) != 0)
                        {
                            counters?.CountCloudOnly(file.FullName);
                            continue;
                        }

                        yield return new IndexingTask
                        {
                            FilePath = file.FullName,
                            SizeBytes = file.Length,
                            Mtime = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds(),
                            MimeType = mime,
                            Source = SourceClassifier.Classify(file.FullName),
                        };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Errors that mean "skip this entry, keep walking" — a directory without
    /// read access, an entry locked or deleted mid-walk. Anything else
    /// propagates to the caller.
    /// </summary>
    private static bool IsSkippableWalkError(Exception ex) =>
        ex is UnauthorizedAccessException or IOException or System.Security.SecurityException;
}
