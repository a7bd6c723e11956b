namespace Sybevel.Engine.Scanned;

/// <summary>
/// The live count of image-only files with text still to recover.
/// </summary>
public interface IScannedReadingStatus
{
    /// <summary>Files that still have text to recover.</summary>
    int FilesLeft { get; }

    /// <summary>
    /// Raised when the count changes.
    /// </summary>
    event EventHandler Changed;
}
