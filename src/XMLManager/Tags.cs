using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// The tags of a template.
    /// </summary>
    public class Tags
    {
        [XmlElement("tag")]
        public List<Tag> TagList { get; set; } = new List<Tag>();
    }
}
