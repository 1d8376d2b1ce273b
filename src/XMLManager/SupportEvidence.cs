namespace XMLManager
{
    /// <summary>
    /// Supporting evidence of a pattern, used when Enabled is 0: keywords that must not stand near
    /// a match, and keywords or regexes of which one must stand within Proximity characters.
    /// </summary>
    public class SupportEvidence
    {
        public int Enabled { get; set; }
        public int Proximity { get; set; }
        public KeywordsMinusList KeywordsMinusList { get; set; } = new KeywordsMinusList();
        public KeywordsPlusList KeywordsPlusList { get; set; } = new KeywordsPlusList();
    }
}
