/*
 * Turns a LicenseSnapshot, a key-entry outcome or a key refusal into the English text the
 * licensing screens show. Most methods switch on the tier. Trial text carries the remaining day
 * count, and Pro text is empty or a fixed unlocked line. Every other tier splits on TrialConsumed
 * into wording for an ended trial or for a trial never tried. Public constants hold fixed button
 * and hint copy, and the private helpers build the singular or plural day strings.
 */
using Sybevel.Engine;
using Sybevel.Engine.Licensing;

namespace Sybevel.App.Services.Licensing;

/// <summary>User-facing copy for the licensing UI.</summary>
public static class LicenseLabels
{
    /// <summary>
    /// Threshold for BannerText: a trial shows its banner only once the remaining days fall to this
    /// value or below. For example, 10 days left gives an empty banner, and 7 gives "Trial. 7 days
    /// left."
    /// </summary>
    public const int BannerTrialDays = 7;

    public const string OnlineNote = "Sybevel needs the internet once to activate your key. In the first month it checks the key when it opens and every few hours.";
    public const string TrialLink = "Want a trial? Get a key";
    public const string BuyButton = "Buy Sybevel";
    public const string BuyFailed = "Could not open your browser. Visit store.example to buy Sybevel.";
    public const string LinkFailed = "Could not open your browser. Visit store.example.";
    public const string ContinueLocked = "Continue with keyword search";
    public const string EnterKey = "Enter a key.";
    public const string Checking = "Checking your key…";
    public const string ActivationFailed = "Something went wrong. Try again.";
    public const string Price = "BD 22";
    public const string PriceUsd = "about $58.50";
    public const string Offer = "BD 22 (about $58.50), one time. No subscription. One key works on two PCs, and every update to version 1 is included.";
    public const string OpensSite = "Opens store.example";
    public const string HaveKey = "Already have a key?";
    public const string HaveKeyHint = "Paste it from your email. It unlocks Sybevel straight away.";
    public const string KeyForSupport = "Support may ask for it.";
    public const string ShowKey = "Show";
    public const string HideKey = "Hide";
    public const string EnterYourKey = "Enter your key";
    public const string KeyHint = "Trial and paid keys both go here.";
    public const string DeviceLimits = "A paid key works on two PCs. A trial key works on one.";
    public const string YourKey = "Your key";
    public const string Copy = "Copy";
    public const string Copied = "Copied";

    /// <summary>
    /// Shared by CardLabel and BannerText, so both show identical wording after a used-up trial.
    /// </summary>
    private const string TrialEnded = "Trial ended. Keyword search only.";
    private const string Support = "support@store.example";

    /// <summary>
    /// Every tier other than Trial and Pro gets locked wording, split by whether a trial was
    /// already used.
    /// </summary>
    public static string CardLabel(LicenseSnapshot s) => s.Tier switch
    {
        LicenseTier.Trial => TrialDaysLeft(s.TrialDaysRemaining),
        LicenseTier.Pro => "Sybevel is unlocked on this PC.",
        _ => s.TrialConsumed ? TrialEnded : "Keyword search only. Enter a key to unlock AI search.",
    };

    /// <summary>
    /// An empty string means no banner, both for Pro and for a trial with more than BannerTrialDays
    /// left.
    /// </summary>
    public static string BannerText(LicenseSnapshot s) => s.Tier switch
    {
        LicenseTier.Trial => s.TrialDaysRemaining <= BannerTrialDays ? TrialDaysLeft(s.TrialDaysRemaining) : "",
        LicenseTier.Pro => "",
        _ => s.TrialConsumed ? TrialEnded : "Keyword search only. Enter a key in Settings to unlock AI search.",
    };

    /// <summary>
    /// Any outcome other than TrialStarted is treated as a paid unlock, and trialDaysRemaining is
    /// read only for the trial sentence.
    /// </summary>
    public static string Activated(KeyEntryOutcome outcome, int trialDaysRemaining)
        => outcome == KeyEntryOutcome.TrialStarted
            ? "Trial started. AI search is on. " + DaysLeft(trialDaysRemaining)
            : "Sybevel is unlocked on this PC. AI search is on.";

    /// <summary>
    /// Any refusal without its own case falls back to the invalid-key message, including values not
    /// listed here.
    /// </summary>
    public static string Refused(KeyRefusal refusal) => refusal switch
    {
        KeyRefusal.NoInternet => "No internet connection. Connect and try again.",
        KeyRefusal.Expired => "This key has expired.",
        KeyRefusal.Revoked => "This key is no longer active. Email support@store.example if that looks wrong.",
        KeyRefusal.DeviceLimit => "This key is already in use on the maximum number of PCs. Email support@store.example to move it.",
        KeyRefusal.TrialAlreadyUsed => "This PC has already used its trial. Email support@store.example if that looks wrong.",
        KeyRefusal.DeviceUnreadable => "Sybevel could not identify this PC. Try again.",
        KeyRefusal.SaveFailed => "Sybevel could not save your key on this PC. Try again.",
        _ => "This key is not valid. Check it for typos.",
    };

    public static string SectionTitle(LicenseSnapshot s)
        => s.Tier == LicenseTier.Trial ? "Your trial" : "Unlock Sybevel";

    /// <summary>
    /// Shorter than CardLabel: the trial case comes from ShortDaysLeft, so it has no "Trial."
    /// prefix and no full stop.
    /// </summary>
    public static string SectionStatus(LicenseSnapshot s) => s.Tier switch
    {
        LicenseTier.Trial => ShortDaysLeft(s.TrialDaysRemaining),
        LicenseTier.Pro => "",
        _ => s.TrialConsumed ? "Trial ended" : "Keyword search only",
    };

    public static string Headline(LicenseSnapshot s) => s.Tier switch
    {
        LicenseTier.Trial => ShortDaysLeft(s.TrialDaysRemaining),
        LicenseTier.Pro => "Sybevel is unlocked on this PC.",
        _ => s.TrialConsumed ? "Your trial has ended" : "Keyword search only",
    };

    public static string Explainer(LicenseSnapshot s) => s.Tier switch
    {
        LicenseTier.Trial => "AI search is on for the rest of your trial. After that, search matches words only.",
        LicenseTier.Pro => "",
        _ => s.TrialConsumed
            ? "Search matches words only. Buy Sybevel to bring AI search back."
            : "Buy Sybevel, or get a free trial key, to turn on AI search.",
    };

    /// <summary>
    /// Tier is checked before TrialConsumed, so a running trial gets "Keep AI search" whatever the
    /// flag says. Pro is not singled out here and falls into one of the two locked branches.
    /// </summary>
    public static string OfferTitle(LicenseSnapshot s)
        => s.Tier == LicenseTier.Trial ? "Keep AI search"
            : s.TrialConsumed ? "Bring AI search back"
            : "Turn on AI search";

    /// <summary>
    /// Only exactly 1 is singular, so 0 gives "0 days left" and a negative count is printed as it
    /// is.
    /// </summary>
    private static string ShortDaysLeft(int days)
        => days == 1 ? "1 day left" : $"{days} days left";

    private static string TrialDaysLeft(int days)
        => "Trial. " + DaysLeft(days);

    /// <summary>
    /// Same plural rule as ShortDaysLeft but ending with a full stop, because TrialDaysLeft and
    /// Activated append it after another sentence.
    /// </summary>
    private static string DaysLeft(int days)
        => days == 1 ? "1 day left." : $"{days} days left.";
}
