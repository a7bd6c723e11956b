/*
 * Enumerations shared by license handling: the tiers, the reasons a key is refused, and the
 * answers a recheck can give.
 */
namespace Sybevel.Engine.Licensing;

/// <summary>Why a license key was not accepted.</summary>
public enum KeyRefusal
{
    /// <summary>
    /// None is the zero value, so a refusal that was never set reads as None.
    /// </summary>
    None,
    NotValid,
    Expired,
    Revoked,
    DeviceLimit,
    NoInternet,
    ServerTrouble,
    TrialAlreadyUsed,
    DeviceUnreadable,
    SaveFailed,
}

public enum LicenseTier { Trial, Free, Pro }

/// <summary>The answer to a later recheck of an issued key.</summary>
public enum RecheckOutcome
{
    StillValid,
    Refunded,
    Unknown,
}

public enum SecretScope { CurrentUser, Machine }
