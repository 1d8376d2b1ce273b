using System;
using System.Collections.Generic;
using Renci.SshNet;
using XMLManager;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// The scan of one GetSensitive call: what ScanFile needs for every file, and the records
        /// of tagged files it batches until they are committed to a cache file.
        /// </summary>
        private sealed partial class FileScanTask
        {
            internal DistributedClassification owner;
            internal Profile ObjProfile;
            internal string FileServer;
            internal int ProfileID;
            internal bool bIsFirst;
            internal List<Pattern> IRegexProfileCollection;
            internal List<Pattern> IStringProfileCollection;
            internal List<Pattern> ICaseStringProfileCollection;
            internal SshClient ObjSshClient;
            internal int iLocalFileCount;
            internal string strInterimFileContent = string.Empty;
        }
    }
}
