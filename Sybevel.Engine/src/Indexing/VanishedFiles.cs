using Microsoft.Extensions.Logging;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Decides which files that a walk didn't find may really be removed from the index.
/// </summary>
/// <remarks>
/// A drive or share dropping out mid-walk can make files look gone that never were. Nothing is removed while the folder
/// itself can't be reached, and a large removal is only made after a second look agrees with the first.
/// </remarks>
public static class VanishedFiles
{
    /// <summary>Up to this many removals are trusted without a second look.</summary>
    public const int MaxCount = 100;

    /// <summary>Removals up to this share of what was indexed are trusted without a second look.</summary>
    public const double MaxShare = 0.2;

    /// <summary>How long to wait before looking a second time.</summary>
    public static readonly TimeSpan RecheckDelay = TimeSpan.FromSeconds(2);

    /// <summary>Whether nothing is found at a path any more. A path that exists but can't be read counts as still there.</summary>
    public static bool IsGone(string path)
    {
        try
        {
            // An attribute read as the probe: only not-found says the file is gone; a denied or failed read does not.
            File.GetAttributes(path);
            // Any attributes returned mean something is still at the path.
            return false;
        }
        catch (FileNotFoundException)
        {
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Exception types not listed here pass on to the caller.
            return false;
        }
    }

    /// <summary>What of <paramref name="candidates"/> deserves to go.</summary>
    /// <remarks>
    /// <paramref name="rootRows"/> is how much was indexed there to start with, which a share of the removals is measured against.
    /// <paramref name="wait"/> is what's given between the two looks; a test needs there to be nothing to wait for.
    /// </remarks>
    public static async Task<IReadOnlyList<string>> ConfirmAsync(
        string root, IReadOnlyList<string> candidates, int rootRows, ILogger logger,
        Func<CancellationToken, Task>? wait = null, CancellationToken ct = default)
    {
        if (candidates.Count == 0)
        {
            // An empty list goes back unchanged, without even looking at the root.
            return candidates;
        }

        // Checked first: while the folder can't be reached, every candidate stays in the index.
        if (!RootReachable(root, candidates.Count, logger))
        {
            return [];
        }

        // A small removal, in number or in share of what was indexed, is trusted without waiting for a second look.
        if (candidates.Count <= MaxCount || candidates.Count <= rootRows * MaxShare)
        {
            // With 1,000 rows, 150 candidates are trusted (150 > 100, but 150 <= 200). 300
            // candidates wait for a second look. With no rows counted, only the count rule
            // applies.
            return candidates;
        }

        // Cancelling during the wait throws and removes nothing.
        await (wait ?? (token => Task.Delay(RecheckDelay, token))).Invoke(ct).ConfigureAwait(false);

        // Looked at directly rather than through another walk.
        if (!RootReachable(root, candidates.Count, logger))
        {
            return [];
        }

        // Each candidate is probed again, so the result can be a subset of what was passed in.
        var gone = candidates.Where(IsGone).ToList();
        logger.LogInformation(
            "{Count} of {Rows} indexed file(s) under {Root} were gone on two looks: removing them",
            gone.Count, rootRows, root);
        return gone;
    }

    private static bool RootReachable(string root, int count, ILogger logger)
    {
        if (Directory.Exists(root))
        {
            return true;
        }

        logger.LogWarning(
            "{Count} file(s) under {Root} look gone, but the folder itself is not reachable: keeping them",
            count, root);
        return false;
    }
}
