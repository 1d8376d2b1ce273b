using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// A tag of a template, holding its patterns.
    /// </summary>
    public class Tag
    {
        [XmlElement("patterns")]
        public Patterns Patterns { get; set; }
    }
}
