using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// The templates of a profile.
    /// </summary>
    public class Templates
    {
        [XmlElement("template")]
        public List<Template> TemplateList { get; set; } = new List<Template>();
    }
}
