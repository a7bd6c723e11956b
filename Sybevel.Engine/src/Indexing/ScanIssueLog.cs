/*
 * Keeps issue buckets per library root, keyed by the normalized root path and compared
 * case-insensitively. BeginScan creates or replaces buckets, and the Record and Set methods route
 * each path to a bucket through IssuesFor. A path whose root has no bucket is silently dropped.
 * The Get methods return sorted copies, and one lock guards every read and write.
 */
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Indexing;

/// <summary>In-memory, per-library scan-issue ledger: files that failed to parse,
/// format counts the parser registry can't serve, and unpinned OneDrive files.
/// Held outside scan stats so it survives a stopped or crashed scan. Session
/// scope only — resolved live each scan, nothing persisted.</summary>
public sealed class ScanIssueLog
{
    /// <summary>
    /// The cap applies separately to Failed and CloudOnly in each bucket; for example, the 501st
    /// distinct failed path under a root is ignored.
    /// </summary>
    public const int MaxFailuresPerRoot = 500;

    private readonly object _lock = new();
    private readonly Dictionary<string, RootIssues> _byRoot =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ensures every library root has a bucket — even an empty one, so a
    /// fully-successful scan yields an empty report rather than a missing root.</summary>
    public void BeginScan(IReadOnlyList<string> roots)
    {
        lock (_lock)
        {
            // Assigning a fresh bucket discards earlier entries for a re-scanned root, while roots
            // not in the list keep theirs.
            foreach (var root in roots)
                _byRoot[PathScope.Normalize(root)] = new RootIssues();
        }
    }

    /// <summary>A file the pipeline tried and failed to parse. Repeats (the same
    /// file failing every scan) collapse to one row.</summary>
    public void RecordFailure(IReadOnlyList<string> roots, string path)
    {
        lock (_lock)
        {
            var issues = IssuesFor(roots, path);
            // Checked before Add, and the set ignores duplicates, so a repeat failure neither
            // grows the set nor counts toward the cap.
            if (issues is null || issues.Failed.Count >= MaxFailuresPerRoot) return;
            issues.Failed.Add(path);
        }
    }

    /// <summary>Files the global filter allows but no registered parser serves.
    /// Free to compute: the coordinator already enumerates eligible paths.</summary>
    public void SetUnsupported(IReadOnlyList<string> roots, int count)
    {
        lock (_lock)
        {
            // The whole count is attributed to the first root and replaces any earlier value
            // rather than adding to it.
            if (roots.Count > 0 && _byRoot.TryGetValue(PathScope.Normalize(roots[0]), out var issues))
                issues.Unsupported = count;
        }
    }

    /// <summary>Records unpinned (not locally available) OneDrive files — one of
    /// several possible causes for a root that yields no readable content.</summary>
    public void SetCloudOnly(IReadOnlyList<string> roots, IReadOnlyList<string> paths)
    {
        lock (_lock)
        {
            foreach (var path in paths)
            {
                var issues = IssuesFor(roots, path);
                if (issues is not null && issues.CloudOnly.Count < MaxFailuresPerRoot)
                    issues.CloudOnly.Add(path);
            }
        }
    }

    /// <summary>Paths of cloud-only placeholders under <paramref name="root"/> —
    /// what the scan-page count links open.</summary>
    public IReadOnlyList<string> GetCloudOnly(string root)
    {
        lock (_lock)
        {
            // Returns a sorted copy, so callers can enumerate it after the lock is released.
            return _byRoot.TryGetValue(PathScope.Normalize(root), out var issues)
                ? issues.CloudOnly.Order(StringComparer.OrdinalIgnoreCase).ToList()
                : [];
        }
    }

    /// <summary>Drops any record for a deleted file so the issue count can't
    /// advertise a path that no longer exists.</summary>
    public void ClearFile(string path)
    {
        lock (_lock)
        {
            // Removes the path from every bucket, because the IssuesFor fallback can file a path
            // under a root that does not contain it.
            foreach (var issues in _byRoot.Values)
            {
                issues.Failed.Remove(path);
                issues.CloudOnly.Remove(path);
            }
        }
    }

    public IReadOnlyList<string> GetFailures(string root)
    {
        lock (_lock)
        {
            return _byRoot.TryGetValue(PathScope.Normalize(root), out var issues)
                ? issues.Failed.Order(StringComparer.OrdinalIgnoreCase).ToList()
                : [];
        }
    }

    public int GetUnsupportedCount(string root)
    {
        lock (_lock)
        {
            // Returns 0 for a root that has no bucket.
            return _byRoot.TryGetValue(PathScope.Normalize(root), out var issues) ? issues.Unsupported : 0;
        }
    }

    /// <summary>The bucket of the first root that contains the path; falls back to
    /// the first root for paths outside every root.</summary>
    private RootIssues? IssuesFor(IReadOnlyList<string> roots, string path)
    {
        foreach (var root in roots)
        {
            // Roots are tried in list order, so with nested roots the first matching root wins.
            if (PathScope.Contains(root, path)
                && _byRoot.TryGetValue(PathScope.Normalize(root), out var issues))
                return issues;
        }
        // Returns null when roots is empty or the first root has no bucket, so the caller drops
        // the record.
        return roots.Count > 0 && _byRoot.TryGetValue(PathScope.Normalize(roots[0]), out var first)
            ? first
            : null;
    }

    private sealed class RootIssues
    {
        /// <summary>
        /// OrdinalIgnoreCase makes paths that differ only in case count as one entry.
        /// </summary>
        public HashSet<string> Failed { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> CloudOnly { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int Unsupported { get; set; }
    }
}
