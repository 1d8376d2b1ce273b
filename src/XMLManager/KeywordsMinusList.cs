using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// Keywords whose presence near a match rules the match out.
    /// </summary>
    public class KeywordsMinusList
    {
        [XmlElement("Keyword")]
        public List<string> Keyword { get; set; } = new List<string>();
    }
}
