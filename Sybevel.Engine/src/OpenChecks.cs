using System.Globalization;

namespace Sybevel.Engine;

/// <summary>
/// How many checks at app open were spent in the period that began at <see cref="PeriodStartUtc"/>.
/// Stored inside the Pro token's JSON and as a settings string.
/// </summary>
public sealed record OpenChecks(DateTime PeriodStartUtc, int Taken)
{
    /// <summary>Reads <see cref="Format"/>'s text; empty or unreadable text gives null.</summary>
    public static OpenChecks? Parse(string? text)
    {
        var parts = (text ?? "").Split('|');
        return parts.Length == 2
            && DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var taken)
                ? new OpenChecks(DateTime.SpecifyKind(start, DateTimeKind.Utc), taken)
                : null;
    }

    public string Format() =>
        PeriodStartUtc.ToString("O", CultureInfo.InvariantCulture) + "|" + Taken.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// The small allowance of checks at app open inside one period, on top of the usual schedule.
/// </summary>
public static class OpenCheckBudget
{
    /// <summary>Checks at open allowed in one period.</summary>
    public const int Allowance = 3;

    /// <summary>
    /// Takes one check: null when this period's allowance is spent, else the budget with one more
    /// taken. A period ends after <paramref name="period"/>, or when the clock went back before it.
    /// </summary>
    public static OpenChecks? TryTake(OpenChecks? current, DateTime nowUtc, TimeSpan period)
    {
        if (current is null || nowUtc < current.PeriodStartUtc || nowUtc - current.PeriodStartUtc >= period)
            return new OpenChecks(nowUtc, 1);
        return current.Taken >= Allowance ? null : current with { Taken = current.Taken + 1 };
    }
}
