using System.IO;
using System.Linq;
using System.Reflection;

namespace Sybevel.App.Services.Update
{
    /// <summary>
    /// What's-new text for the current release. Embedded, one bullet per line; blank lines
    /// dropped, each survivor trimmed.
    /// </summary>
    public static class ReleaseNotes
    {
        private const string ResourceName = "Sybevel.WhatsNew.txt";

        /// <summary>
        /// Normalized current-release text; empty when the embedded resource is missing or
        /// holds nothing after normalization. Callers render it as-is.
        /// </summary>
        public static string Current { get; } = Load();

        private static string Load()
        {
            try
            {
                // This returns null when no resource has exactly this name, for example if the
                // build names the embedded file differently.
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
                if (stream is null)
                {
                    return "";
                }

                using var reader = new StreamReader(stream);
                return Normalize(reader.ReadToEnd());
            }
            catch (IOException)
            {
                return "";
            }
        }

        public static string Normalize(string text)
        {
            // Splitting on '\n' and then trimming also removes '\r', so CRLF text comes out
            // LF-joined. For example, "a\r\n\r\n b" becomes "a\nb".
            var lines = (text ?? "")
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0);
            return string.Join("\n", lines);
        }
    }
}
