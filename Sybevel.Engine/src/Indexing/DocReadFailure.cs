/*
 * Enumerates document read outcomes: no failure, an encrypted document, or an unreadable one.
 */
namespace Sybevel.Engine.Indexing;

public enum DocReadFailure
{
    None,
    Encrypted,
    Unreadable,
}
