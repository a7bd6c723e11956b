/*
 * Read-only queue checks inherited by IIndexQueueService: suppression for each path, and the
 * paused flag.
 */
namespace Sybevel.Engine.Indexing;

public interface IIndexQueueSuppression
{
    bool IsSuppressed(string path);

    bool IsPaused { get; }
}
