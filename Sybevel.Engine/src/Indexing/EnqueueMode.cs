/*
 * Chooses how EnqueueAsync queues a folder: as IndexNew or as Rebuild.
 */
namespace Sybevel.Engine.Indexing;

public enum EnqueueMode
{
    IndexNew,
    Rebuild,
}
