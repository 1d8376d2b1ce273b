using System.Collections.Generic;
using System.Xml.Serialization;

namespace DistributionServer
{
    /// <summary>
    /// One record of a .dag cache file: the file, its times, server and profile, then its patterns.
    /// </summary>
    [XmlRoot("ps")]
    public class PatternCollection
    {
        [XmlElement("fp")]
        public string FilePath { get; set; }

        [XmlElement("lmdt")]
        public string LastModificationTime { get; set; }

        [XmlElement("lat")]
        public string LastAccessedTime { get; set; }

        [XmlElement("srv")]
        public string ServerName { get; set; }

        [XmlElement("pr")]
        public int ProfileId { get; set; }

        [XmlElement("p")]
        public List<PatternDDC> Patterns { get; set; } = new List<PatternDDC>();
    }
}
