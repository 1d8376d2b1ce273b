/*
 * Plain property bags with no behaviour: connection details for a Windows file share and for a
 * Unix share, and a file path paired with a tag.
 */
namespace DistributionServer
{
    public class FSAShareInfo
    {
        public string ServerIP { get; set; }
        public string ServerName { get; set; }
        public string SharePath { get; set; }
        public string LogicalPath { get; set; }
        /// <summary>
        /// Domain and user are held in one string; nothing here splits or checks it.
        /// </summary>
        public string DomainNameWithUserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Date bounds are kept as text; nothing here parses or validates them.
        /// </summary>
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
    }

    /// <summary>
    /// Same fields as FSAShareInfo plus ShareName.
    /// </summary>
    public class UnixShareInfo
    {
        public string ServerIP { get; set; }
        public string ServerName { get; set; }
        public string SharePath { get; set; }
        public string ShareName { get; set; }
        public string LogicalPath { get; set; }
        public string DomainNameWithUserName { get; set; }
        public string Password { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
    }

    public class DeClassifyFiles
    {
        public string FilePath { get; set; }
        public string Tag { get; set; }
    }
}
