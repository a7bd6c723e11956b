namespace Sybevel.Engine.Indexing;

/// <summary>
/// Closed list of English title/month/unit abbreviations whose trailing period
/// must NOT be read as a sentence terminator ("Dr." in "Dr. Who" is not a
/// boundary). Matched case-insensitively.
/// </summary>
internal static class EnglishAbbreviations
{
    /// <summary>
    /// Entries omit the trailing period because callers pass the text up to it. With
    /// OrdinalIgnoreCase, "A.M" and "a.m" are the same key. Repeated entries such as "Corp" are
    /// tolerated, because HashSet.Add just returns false for them.
    /// </summary>
    public static readonly HashSet<string> Set = new(StringComparer.OrdinalIgnoreCase)
    {
        // Titles
        "Mr", "Mrs", "Ms", "Dr", "Prof", "Rev",
        "Capt", "Lt", "Sgt", "Gen", "Gov", "Sen", "Rep", "Pres", "Hon",
        // Street & civic designators
        "Sr", "Jr", "St", "Mt", "Ave", "Blvd", "Rd", "Ln", "Ct", "Ter", "Sq", "Apt", "Ste", "Bldg",
        // Geographic
        "U.S", "U.K", "U.S.A", "E.U", "D.C", "N.Y", "L.A",
        // Months
        "Jan", "Feb", "Mar", "Apr", "Jun", "Jul", "Aug", "Sep", "Sept", "Oct", "Nov", "Dec",
        // Weekdays
        "Mon", "Tue", "Tues", "Wed", "Thu", "Thur", "Thurs", "Fri", "Sat", "Sun",
        // Common abbreviations
        "e.g", "i.e", "etc", "vs", "cf", "viz", "al", "a.m", "p.m", "A.M", "P.M",
        // Units
        "cm", "mm", "km", "kg", "lbs", "oz", "in", "ft", "yd", "mi",
        // Business
        "Inc", "Ltd", "Co", "Corp", "LLC", "LLP", "Bros",
        // Degrees / academic
        "Ph.D", "M.D", "B.A", "M.A", "M.S", "M.B.A", "D.D.S", "B.S", "B.Sc", "M.Sc",
        // Other
        "No", "Vol", "Fig", "Approx", "Est", "Min", "Max", "Avg",
        "Dept", "Univ", "Mfg", "Mgr", "Asst", "Assoc", "Comm", "Conf", "Corp", "Dist",
    };

    /// <summary>True iff the word ending at the end of
    /// <paramref name="textUpToPeriod"/> is a known abbreviation.</summary>
    public static bool EndsInAbbreviation(ReadOnlySpan<char> textUpToPeriod)
    {
        // Word boundary at whitespace or start; word spans back over letters,
        // digits, or internal dots (so "U.S.A" is captured as one token).
        var wordStart = textUpToPeriod.Length - 1;
        // Precondition: textUpToPeriod must be non-empty, or the slice below throws. For example,
        // "see (e.g" scans back to the '(' and yields "e.g". Dots are not separators, so "U.S.A"
        // stays whole.
        while (wordStart > 0 && !IsWordSeparator(textUpToPeriod[wordStart - 1]))
            wordStart--;

        // The set is keyed by string, so the span is copied to a string for the lookup.
        var word = textUpToPeriod[wordStart..].ToString();
        return Set.Contains(word);
    }

    private static bool IsWordSeparator(char c) => c is ' ' or '\t' or '\r' or '\n' or '(' or '[' or '"';
}
