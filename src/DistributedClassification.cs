using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        private bool[] bMatchCount;
        private int iTempCount;

        private int m_ScannedFilesCount;

        private int m_FailedFilesCount;

        public bool bIsGetAllCount;
        private bool m_bIsMainSQLRunning;
        private int m_nProfileId;
        private double dScannedFileInGB;
        private XMLManager.Profile m_ObjProfile;
        private bool m_TempFailedDT;
        private bool m_CopyDataTable;
        public int iLoopCount;
        public bool m_FolderClassification;
        private bool disposed;
        private bool m_bOCREnable;
        private bool m_IsDBCreated;
        /// <summary>
        /// Returns nonzero on success and gives the logon token through phToken.
        /// </summary>
        [DllImport("advapi32.DLL", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername, string lpszDomain,
            string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        public WindowsImpersonationContext m_wic;
        private static Dictionary<string, string> UNCToLogicalPath;


        /// <summary>
        /// remove all the Temporary Tages from the given tag
        /// </summary>
        /// <param name="ctag"></param>
        /// <returns></returns>
        private string removeTempTag(string ctag)
        {
            // Any exception, including a null input, is swallowed. The text is then returned as
            // stripped so far.
            try
            {
                string tstarttag = "<t>";
                string tendtag = "</t>";
                int start = ctag.IndexOf(tstarttag) + tstarttag.Length;
                int end = ctag.IndexOf(tendtag);
                // Runs only while an opening marker is left and a closing marker sits past index 0.
                // Each pass strips one marked span, and the loop ends when no marked span is left.
                while (end > 0 && ctag.Contains(tstarttag))
                {
                    string stemptag = ctag.Substring(start, end - start);
                    // Replace removes every identical marked span at once. For "a<t>x</t>b", start
                    // is 4 and end is 5, so "x" is taken and the result is "ab".
                    ctag = ctag.Replace(tstarttag + stemptag + tendtag, "");
                    start = ctag.IndexOf(tstarttag) + tstarttag.Length;
                    end = ctag.IndexOf(tendtag);
                }
            }
            catch (Exception)
            {

            }
            return ctag;
        }
    }
}
