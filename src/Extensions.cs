using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DistributionServer
{
    /// <summary>
    /// Regex built from a shell-style wildcard: "*" matches any run, "?" matches one character, and
    /// the whole string has to match.
    /// </summary>
    public class Wildcard : Regex
    {
        public Wildcard(string pattern)
            : base(WildcardToRegex(pattern))
        {
        }

        public Wildcard(string pattern, RegexOptions options)
            : base(WildcardToRegex(pattern), options)
        {
        }

        public static string WildcardToRegex(string pattern)
        {
            // Escaping comes first, so "*" and "?" appear as "\*" and "\?" before they are
            // replaced; "a*.txt" becomes "^a.*\.txt$".
            return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }
    }

    /// <summary>
    /// Named group of regex patterns with a checksum and a rule string.
    /// </summary>
    public class Patterns
    {
        public string Name { get; set; }
        public int CheckSum { get; set; }
        public List<Pattern> Regex { get; set; }
        public string Rule { get; set; }
    }

    public class Pattern
    {
        public string Name { get; set; }
        public string Regex { get; set; }
    }

    /// <summary>
    /// One regex with its type, a match count and a risk level.
    /// </summary>
    public class RegexProfile
    {
        public string RegexPattern { get; set; }
        public string RegexType { get; set; }
        public int iMatchCount { get; set; }
        public int iRiskLevel { get; set; }
    }
}
