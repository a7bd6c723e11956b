using System.Text;
using System.Text.RegularExpressions;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Exclusion globs over absolute file paths: <c>**</c> spans folders, <c>*</c> and <c>?</c> stay
/// inside one name, case is ignored and <c>\</c> reads as <c>/</c>. A pattern with no slash
/// matches the file name; any other pattern may start at any folder unless it is rooted.
/// </summary>
public sealed class GlobMatcher
{
    private readonly Regex[] _patterns;

    public GlobMatcher(IEnumerable<string> patterns)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        _patterns = patterns
            .Select(p => p.Trim().Replace('\\', '/'))
            .Where(p => p.Length > 0)
            .Select(ToRegex)
            .ToArray();
    }

    public bool IsExcluded(string absolutePath)
    {
        if (_patterns.Length == 0) return false;
        var path = absolutePath.Replace('\\', '/');
        foreach (var pattern in _patterns)
        {
            if (pattern.IsMatch(path)) return true;
        }
        return false;
    }

    private static Regex ToRegex(string glob)
    {
        var rooted = glob.StartsWith('/') || (glob.Length > 1 && glob[1] == ':');
        var sb = new StringBuilder("^");
        if (!rooted) sb.Append("(?:.*/)?");
        for (var i = 0; i < glob.Length; i++)
        {
            var c = glob[i];
            if (c == '*' && i + 1 < glob.Length && glob[i + 1] == '*')
            {
                i++;
                if (i + 1 < glob.Length && glob[i + 1] == '/')
                {
                    i++;
                    sb.Append("(?:.*/)?");
                }
                else
                {
                    sb.Append(".*");
                }
            }
            else if (c == '*') sb.Append("[^/]*");
            else if (c == '?') sb.Append("[^/]");
            else sb.Append(Regex.Escape(c.ToString()));
        }
        sb.Append('$');
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
