using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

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

namespace XMLManager
{
    /// <summary>
    /// Named group of regex patterns with a checksum and a rule string.
    /// In a profile tag it holds the tag's patterns (PatternList), as in a file's tag text.
    /// </summary>
    [XmlRoot("patterns")]
    public class Patterns
    {
        public string Name { get; set; }
        [XmlIgnore]
        public int CheckSum { get; set; }
        public List<Pattern> Regex { get; set; }
        public string Rule { get; set; }

        [XmlElement("pattern")]
        public List<Pattern> PatternList { get; set; } = new List<Pattern>();
    }

    /// <summary>
    /// One pattern: what to search for (SearchFor, by Type and SearchType), its check-digit rule
    /// (Checksum), supporting evidence, and the risk, monetary value, confidence, match count and
    /// templates that the tag text of a file carries.
    /// </summary>
    public class Pattern
    {
        [XmlElement("name")]
        public string Name { get; set; }
        public string Regex { get; set; }

        [XmlElement("risklevel")]
        public int RiskLevel { get; set; }

        [XmlElement("matchcount")]
        public int MatchCount { get; set; }
        public string Confidence { get; set; }

        [XmlElement("monetaryvalue")]
        public string MonetaryValue { get; set; }
        public string Templates { get; set; }
        public string Type { get; set; }
        public string SearchType { get; set; }
        public string SearchFor { get; set; }
        public string Checksum { get; set; }
        public SupportEvidence supportEvidence { get; set; }
    }
}
