/*
 * Contract for the background pass that recovers text from image-only PDFs: the host can stop it
 * early through a predicate, is told how many files remain, and gets one of four outcomes.
 */
namespace Sybevel.Engine.Scanned;

/// <summary>
/// The background pass behind image-only PDF recovery.
/// </summary>
public interface IScannedPagePass
{
    /// <summary>Runs the pass.</summary>
    /// <param name="shouldStop">Lets the host end the pass early.</param>
    /// <param name="filesLeft">Receives the number of files still to recover.</param>
    /// <param name="ct">Cancels the pass.</param>
    Task<ScanPassOutcome> RunAsync(
        Func<bool> shouldStop,
        Action<int>? filesLeft = null,
        CancellationToken ct = default);
}
public enum ScanPassOutcome { Finished, Stopped, Unavailable, Failed }
