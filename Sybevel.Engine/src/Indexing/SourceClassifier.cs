/*
 * Labels a path as OneDrive when it lies inside a OneDrive folder directly under the user profile,
 * compared by case-insensitive prefix. Everything else is Local, including empty input.
 */
using System.IO;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Indexing;

public static class SourceClassifier
{
    /// <summary>
    /// Default user profile is captured once per process. <see cref="Environment.GetFolderPath"/>
    /// re-reads the environment on each call and was the dominant cost in the watcher's
    /// per-keystroke dispatch path; the result never changes for the lifetime of the process.
    /// </summary>
    private static readonly string DefaultUserProfile = Environment.GetFolderPath(
        Environment.SpecialFolder.UserProfile);

    public static FileSource Classify(string fullPath) => Classify(fullPath, DefaultUserProfile);

    public static FileSource Classify(string fullPath, string userProfile)
    {
        if (string.IsNullOrEmpty(fullPath)) return FileSource.Local;
        if (string.IsNullOrEmpty(userProfile)) return FileSource.Local;

        // The trailing separator means only paths inside the folder match; for example,
        // "<profile>\OneDriveX\a" stays Local, and so does the folder path itself.
        var oneDrivePrefix = Path.Combine(userProfile, "OneDrive") + Path.DirectorySeparatorChar;
        var oneDriveBizPrefix = Path.Combine(userProfile, "OneDrive - ");

        if (fullPath.StartsWith(oneDrivePrefix, StringComparison.OrdinalIgnoreCase))
            return FileSource.OneDrive;

        // Matches "OneDrive - " followed by any name, but the separator check requires a path
        // inside that folder; "<profile>\OneDrive - Org\f.txt" matches, and "<profile>\OneDrive -
        // Org" alone does not.
        if (fullPath.StartsWith(oneDriveBizPrefix, StringComparison.OrdinalIgnoreCase) &&
            fullPath.IndexOf(Path.DirectorySeparatorChar, oneDriveBizPrefix.Length) > 0)
            return FileSource.OneDrive;

        return FileSource.Local;
    }
}
