using Sybevel.Engine.Indexing;
using Sybevel.Engine.Storage;

namespace Sybevel.App.Services;

/// <summary>A folder onboarding offers without being asked, and whether it starts ticked.</summary>
public sealed record RecommendedFolder(string Name, string Path, bool PreChecked, bool IsCloud);

/// <summary>The usual places a person keeps documents, those that exist on this PC.</summary>
public static class RecommendedFolders
{
    public static IReadOnlyList<RecommendedFolder> Discover()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new (string Name, string Path, bool PreChecked, bool IsCloud)[]
        {
            ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), true, false),
            ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), true, false),
            ("Downloads", System.IO.Path.Combine(profile, "Downloads"), false, false),
            ("OneDrive", Environment.GetEnvironmentVariable("OneDrive") ?? "", false, true),
        };

        var found = new List<RecommendedFolder>();
        foreach (var (name, path, preChecked, cloud) in candidates)
        {
            // A folder listed twice (Documents inside OneDrive's own root, say) is offered once.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)
                || found.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Documents or Desktop moved into OneDrive are in the cloud too.
            found.Add(new RecommendedFolder(name, path, preChecked,
                cloud || SourceClassifier.Classify(path) == FileSource.OneDrive));
        }
        return found;
    }
}
