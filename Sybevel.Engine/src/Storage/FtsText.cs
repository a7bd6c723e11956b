using System.Text;
using Microsoft.Data.Sqlite;

namespace Sybevel.Engine.Storage;

/// <summary>
/// The one canonical form shared by the text the FTS table stores and the quoted query terms.
/// It never adds or removes a separator, so snippet positions still line up with the stored text.
/// </summary>
public static class FtsText
{
    /// <summary>The SQL function the chunks_fts triggers call.</summary>
    public const string FunctionName = "fts_normalize";

    /// <summary>
    /// NFC, Arabic tatweel and harakat dropped, alef forms folded to bare alef and alef maqsura to
    /// yeh.
    /// </summary>
    public static string Normalize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var composed = text.Normalize(NormalizationForm.FormC);
        var sb = new StringBuilder(composed.Length);
        foreach (var c in composed)
        {
            switch (c)
            {
                case '\u0640':
                case >= '\u064B' and <= '\u065F':
                case '\u0670':
                    continue;
                case '\u0622' or '\u0623' or '\u0625' or '\u0671':
                    sb.Append('\u0627');
                    break;
                case '\u0649':
                    sb.Append('\u064A');
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Registers <see cref="FunctionName"/> on a connection; every connection needs it.</summary>
    public static void Register(SqliteConnection connection) =>
        connection.CreateFunction<string?, string?>(FunctionName, s => s is null ? null : Normalize(s), isDeterministic: true);
}
