using System.Xml.Serialization;

namespace DistributionServer
{
    /// <summary>
    /// One pattern of a .dag record: name, risk level, match count, confidence, monetary value and
    /// the templates that use it.
    /// </summary>
    public class PatternDDC
    {
        [XmlElement("n")]
        public string Name { get; set; }

        [XmlElement("rl")]
        public int RiskLevel { get; set; }

        [XmlElement("c")]
        public int Count { get; set; }

        [XmlElement("cn")]
        public string Confidence { get; set; }

        [XmlElement("mv")]
        public string MonetaryValue { get; set; }

        [XmlElement("t")]
        public string Templates { get; set; }
    }
}
