using System.Collections.Generic;

namespace DistributionServer
{
    /// <summary>
    /// A template name with the names of the patterns it uses.
    /// </summary>
    public class TempVsPattern
    {
        public string Temp { get; set; }
        public List<string> Pattern { get; set; }
    }
}
