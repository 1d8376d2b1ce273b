using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// File masks: extensions such as ".pdf", "*.pdf" or "pdf", and wildcards such as "*.d?c".
    /// </summary>
    public class Masks
    {
        [XmlElement("FileType")]
        public List<string> FileTypes { get; set; } = new List<string>();
    }
}
