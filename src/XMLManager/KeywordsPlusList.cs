using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// Keywords and regexes of which one near a match supports it.
    /// </summary>
    public class KeywordsPlusList
    {
        [XmlElement("Keyword")]
        public List<string> Keyword { get; set; } = new List<string>();

        [XmlElement("Regex")]
        public List<string> Regex { get; set; } = new List<string>();
    }
}
