using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// A named template; its name is what the tags of a matching file list under t.
    /// </summary>
    public class Template
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("tags")]
        public Tags Tags { get; set; }
    }
}
