using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// A classification profile: the shares to scan (Dataset), the files to take (FileMask), the
    /// patterns to look for (Templates) and the central database the results go to.
    /// </summary>
    public class Profile
    {
        public string Name { get; set; }
        public int ProfileID { get; set; }
        public long ProfileChecksum { get; set; }
        public string DistributedClassifier { get; set; }

        /// <summary>
        /// Fragment split on "&lt;/" by ReadDBInfo: server, database, user name, password and
        /// integrated flag, in that order.
        /// </summary>
        public string DBConnectionString { get; set; }

        /// <summary>
        /// 1 turns on counting of every match.
        /// </summary>
        public int ShowRegexCount { get; set; }
        public string AgentHost { get; set; }
        public string Checksum { get; set; }
        public string ClassifyNow { get; set; }
        public string Description { get; set; }
        public string LastScanStartTime { get; set; }
        public string LastScanEndTime { get; set; }
        public string LastScanStatus { get; set; }
        public string LastScanError { get; set; }

        [XmlElement("templates")]
        public Templates Templates { get; set; }
        public Dataset Dataset { get; set; }
        public FileMask FileMask { get; set; }
    }
}
