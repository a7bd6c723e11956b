/*
 * Coarse indexing stages, declared as walking files, processing them, and done.
 */
namespace Sybevel.Engine.Indexing;

public enum IndexingStage
{
    Walking,
    Processing,
    Done,
}
