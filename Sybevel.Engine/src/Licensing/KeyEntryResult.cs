namespace Sybevel.Engine.Licensing;

/// <summary>
/// What the one-time key-entry screen should do next, decided by
/// <see cref="ILicenseService.EnterKeyAsync"/> rather than by the UI.
///
/// One outcome at a time, rather than a pile of flags that read as though
/// they can coexist and leave the caller deciding which one wins.
/// </summary>
public sealed record KeyEntryResult(
    KeyEntryOutcome Outcome,
    string? Reason = null,
    KeyRefusal Refusal = KeyRefusal.None);
