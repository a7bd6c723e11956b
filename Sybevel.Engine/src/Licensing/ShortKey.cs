using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Sybevel.Engine.Licensing;

/// <summary>
/// The short product key: 20 Crockford-base32 symbols, <c>SYBEVEL-XXXXX-XXXXX-XXXXX-XXXXX</c>.
///
/// Dashes are formatting only — a key may be typed with spaces, without dashes, or in
/// lowercase. The Crockford alphabet omits I, L, O, U, which also makes it immune to a font
/// that renders <c>l</c> like <c>1</c>. Unicode format characters (such as RLM or zero-width
/// spaces) are stripped before anything else looks at the text.
/// </summary>
public static partial class ShortKey
{
    /// <summary>Crockford base32.</summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Alphabet of the short key identifier (lowercase RFC 4648 base32).</summary>
    private const string IdAlphabet = "abcdefghijklmnopqrstuvwxyz234567";
    private const string Prefix = "SYBEVEL";
    private const int Length = 20;
    private const int IdLength = 12;

    /// <summary>
    /// \G pins each match to the index passed to Match, so a candidate is tried exactly where its
    /// "SYBEVEL" starts; any run of non-alphanumerics may sit between the 20 symbols.
    /// </summary>
    [GeneratedRegex(@"\GSYBEVEL(?:[^0-9A-Z]*[0-9A-Z]){20}", RegexOptions.CultureInvariant)]
    private static partial Regex Prefixed();

    /// <summary>
    /// Returns the canonical dashed form, or <c>null</c> when the text is not a valid key.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (raw is null) return null;

        // Format characters go first so one hidden inside a group cannot break the match. Only
        // ASCII a-z is raised, so no culture casing rule applies.
        var upper = UpperAscii(StripFormat(raw));

        // Anchored on the prefix rather than a fixed window after the first "SYBEVEL", so the
        // real key is found past a decoy or a lookalike elsewhere on the line.
        var start = upper.IndexOf(Prefix, StringComparison.Ordinal);
        while (start >= 0)
        {
            var match = Prefixed().Match(upper, start);
            if (match.Success)
            {
                var normalized = Checked(Symbols(match.Value[Prefix.Length..]));
                if (normalized is not null) return normalized;
            }
            start = upper.IndexOf(Prefix, start + 1, StringComparison.Ordinal);
        }

        // If no prefixed candidate passed, the text is accepted only when its letters and digits
        // alone make exactly 20 symbols, as with a bare key.
        var symbols = Symbols(upper);
        return symbols.Length == Length ? Checked(symbols) : null;
    }

    /// <summary>
    /// A short, non-secret identifier derived from the SHA-256 of the key symbols. Accepts
    /// either the canonical dashed form or the bare symbols.
    /// </summary>
    public static string KeyId(string key)
    {
        var symbols = key.StartsWith(Prefix + "-", StringComparison.Ordinal)
            ? key[(Prefix.Length + 1)..].Replace("-", "", StringComparison.Ordinal)
            : key;
        // The first 8 digest bytes, read big-endian and shifted right by 4, leave 60 bits: exactly
        // 12 symbols of 5 bits.
        var bits = BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(symbols))) >> 4;

        var chars = new char[IdLength];
        for (var i = 0; i < IdLength; i++)
        {
            chars[i] = IdAlphabet[(int)((bits >> (55 - 5 * i)) & 0x1F)];
        }
        return new string(chars);
    }

    private static string? Checked(string symbols)
    {
        if (symbols.Length != Length) return null;

        var sb = new StringBuilder(Length);
        foreach (var c in symbols)
        {
            var mapped = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
            if (Alphabet.IndexOf(mapped, StringComparison.Ordinal) < 0) return null;
            sb.Append(mapped);
        }

        var body = sb.ToString();
        // The last symbol must match the check over the first 19, so roughly 1 in 32 random wrong
        // keys still pass.
        if (body[^1] != CheckSymbol(body[..^1])) return null;

        return $"{Prefix}-{body[..5]}-{body[5..10]}-{body[10..15]}-{body[15..]}";
    }

    /// <summary>
    /// The check symbol: the top five bits of the SHA-256 of the preceding symbols. It catches
    /// most typing mistakes; it is not a signature.
    /// </summary>
    private static char CheckSymbol(string body)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(body));
        // The top 5 bits give 0..31, one index per alphabet symbol.
        return Alphabet[digest[0] >> 3];
    }

    private static string Symbols(string text)
    {
        var sb = new StringBuilder(Length);
        foreach (var c in text)
        {
            // This runs after uppercasing, so dashes, spaces and non-ASCII letters are dropped.
            if (c is >= '0' and <= '9' or >= 'A' and <= 'Z') sb.Append(c);
        }
        return sb.ToString();
    }

    private static string UpperAscii(string text) => string.Create(text.Length, text, static (span, source) =>
    {
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            span[i] = c is >= 'a' and <= 'z' ? (char)(c - 'a' + 'A') : c;
        }
    });

    /// <summary>
    /// Removes Unicode format characters (category Cf), such as zero-width spaces and
    /// direction marks, which are invisible when a key is pasted.
    /// </summary>
    private static string StripFormat(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var rune in raw.EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(rune) != UnicodeCategory.Format) sb.Append(rune);
        }
        return sb.ToString();
    }
}
