/*
 * The kinds of result a key entry can have: trial started, Pro activated, or refused.
 */
namespace Sybevel.Engine.Licensing;

public enum KeyEntryOutcome
{
    TrialStarted,
    ProActivated,
    Refused,
}
