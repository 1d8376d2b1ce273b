/*
 * Opens authenticated SMB connections to a file-server share and offers related network helpers.
 * CheckOrCreateConnection drives the main path. It first resolves the other form of the server,
 * name or IP, with GetIPorHost. It then calls ConnectIPCWNetAddConnection3 with three forms of the
 * user name, first against the host-name path and then against the IP path, and checks each
 * success with Directory.Exists. CloseConnection drops existing connections between retries. The
 * Win32 calls share the NETRESOURCE struct and return raw error codes, while
 * CheckOrCreateConnection, CheckNetAvailability and GetIPorHost catch exceptions and record them
 * in a caller-supplied ErrorDetail.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Linq;

namespace DistributionServer
{
    public class Connection
    {
        #region WNetAddConnection
        #region DLLImport
        /// <summary>
        /// Adds a connection described by NETRESOURCE; the password comes before the user name,
        /// matching the native parameter order, and the result is a Win32 error code with 0 for
        /// success.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection2(ref NETRESOURCE oNetworkResource, string sPassword, string sUserName, int iFlags);
        /// <summary>
        /// Cancels a connection by local or remote name; a nonzero iForce drops it even with open
        /// files, and iFlags may carry CONNECT_UPDATE_PROFILE.
        /// </summary>
        [DllImport("Mpr.dll", EntryPoint = "WNetCancelConnection2", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetCancelConnection2(string sLocalName, uint iFlags, int iForce);

        /// <summary>
        /// Same as WNetAddConnection2 with an owner window first; ConnectIPCWNetAddConnection3
        /// passes IntPtr.Zero as the owner and flags 0.
        /// </summary>
        [DllImport("Mpr.dll", EntryPoint = "WNetAddConnection3", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection3(IntPtr hWndOwner, ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        /// <summary>
        /// Field order and types must mirror the native NETRESOURCE exactly, because it is
        /// marshalled by position; strings go as Unicode pointers and null members as null
        /// pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            internal int dwScope;
            internal int dwType;
            internal int dwDisplayType;
            internal int dwUsage;
            internal string LocalName;
            internal string RemoteName;
            internal string Comment;
            internal string Provider;
        }
        /// <summary>
        /// Values mirror the Win32 constants for the NETRESOURCE dwScope, dwType, dwUsage and
        /// dwDisplayType fields, so they must not be renumbered.
        /// </summary>
        private enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005,
        }
        private enum ResourceType : int
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000003,
        }
        private enum ResourceUsage : int
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
        }
        private enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000a,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000b,
        }


        /// <summary>
        /// Flag values as defined by the WNet API; CONNECT_UPDATE_PROFILE is passed to
        /// WNetCancelConnection2 in CloseConnection.
        /// </summary>
        internal const int RESOURCETYPE_ANY = 0;
        internal const int CONNECT_UPDATE_PROFILE = 0x00000001;
        internal const int CONNECT_INTERACTIVE = 0x00000008;
        internal const int CONNECT_PROMPT = 0x00000010;

        #endregion

        /// <summary>
        /// Returns true only from its two early returns, reached when a connect call ends in 0,
        /// CredentialNotMatched or 1312 and the share directory is then visible. Every other path
        /// returns false, with nLogonstatus holding the last connect code. When strServerNameOrIp
        /// is empty it is filled by GetIPorHost, so the caller gets the resolved form back.
        /// </summary>
        public bool CheckOrCreateConnection(string strDomainName, string strUserName, string strPassword, string strServerAddedbName, ref string strServerNameOrIp, string strShareFolderName, ref int nLogonstatus, ref ErrorDetail ObjErrorDetail)
        {
            bool Connectionstatus = false;
            int Rtn;
            try
            {
                // Two extra logon forms are tried when the bare user name fails: user 'svc' in
                // domain 'corp' gives 'svc@corp' and 'corp\svc'.
                string strUserPrincipalName = strUserName + "@" + strDomainName;
                string strDownLevelLogonName = strDomainName + "\\" + strUserName;

                // If resolution fails, GetIPorHost returns its input, so both paths below become
                // equal and the IP attempt is skipped.
                if (string.IsNullOrEmpty(strServerNameOrIp))
                {
                    strServerNameOrIp = GetIPorHost(strServerAddedbName, ref ObjErrorDetail);
                }

                // Leading and trailing backslashes are stripped so both forms read 'server\share':
                // '\\srv\' with '\Data' gives 'srv\Data'. The '\\' is added back when connecting
                // and when checking the directory.
                string sPath_HostName = strServerAddedbName.TrimStart('\\').TrimEnd('\\') + "\\" + strShareFolderName.TrimStart('\\');
                string sPath_HostIP = strServerNameOrIp.TrimStart('\\').TrimEnd('\\') + "\\" + strShareFolderName.TrimStart('\\');

                // On the CredentialNotMatched code, the server's existing connections are
                // cancelled through CloseConnection and the same logon is retried once; that code
                // still counts as usable afterwards.
                Rtn = ConnectIPCWNetAddConnection3(sPath_HostName, strUserName, strPassword);
                if (Rtn == (int)EErrorCodes.CredentialNotMatched)
                {
                    CloseConnection(strServerAddedbName, strShareFolderName);
                    Rtn = ConnectIPCWNetAddConnection3(sPath_HostName, strUserName, strPassword);
                }

                // Each fallback runs only when the previous attempt gave neither 0 nor
                // CredentialNotMatched, so a later form can replace Rtn but a working one is never
                // retried.
                if (Rtn == 0 || Rtn == (int)EErrorCodes.CredentialNotMatched)
                { }
                else
                {
                    Rtn = ConnectIPCWNetAddConnection3(sPath_HostName, strUserPrincipalName, strPassword);
                }
                if (Rtn == 0 || Rtn == (int)EErrorCodes.CredentialNotMatched)
                { }
                else
                {
                    Rtn = ConnectIPCWNetAddConnection3(sPath_HostName, strDownLevelLogonName, strPassword);
                }

                bool IsConnected_withHost = false;
                // Code 1312 is accepted as a connect result as well and is reported to the caller
                // as 0; the share must still exist as a directory for the attempt to count.
                if (Rtn == 0 || Rtn == (int)EErrorCodes.CredentialNotMatched || Rtn == 1312)
                {
                    // Directory.Exists returns false rather than throwing on access errors, so an
                    // unreachable share falls through to the IP attempt.
                    if (System.IO.Directory.Exists("\\\\" + sPath_HostName))
                    {
                        if (Rtn == 1312)
                            nLogonstatus = 0;
                        else
                            nLogonstatus = Rtn;
                        IsConnected_withHost = true;
                        return true;
                    }
                    else
                        IsConnected_withHost = false;
                }

                // The IP attempt repeats the same sequence when the two paths differ.
                // IsConnected_withHost is always false here, because the true case has already
                // returned, so the inner test passes for every Rtn.
                if (sPath_HostName != sPath_HostIP)
                {
                    if (Rtn != 0 || (Rtn == 0 && !IsConnected_withHost))
                    {
                        Rtn = ConnectIPCWNetAddConnection3(sPath_HostIP, strUserName, strPassword);
                        if (Rtn == (int)EErrorCodes.CredentialNotMatched)
                        {
                            // Cancels connections under the IP form, matching the path just tried.
                            CloseConnection(strServerNameOrIp, strShareFolderName);
                            Rtn = ConnectIPCWNetAddConnection3(sPath_HostIP, strUserName, strPassword);
                        }

                        if (Rtn == 0 || Rtn == (int)EErrorCodes.CredentialNotMatched)
                        { }
                        else
                        {
                            Rtn = ConnectIPCWNetAddConnection3(sPath_HostIP, strUserPrincipalName, strPassword);
                        }
                        if (Rtn == 0 || Rtn == (int)EErrorCodes.CredentialNotMatched)
                        { }
                        else
                        {
                            Rtn = ConnectIPCWNetAddConnection3(sPath_HostIP, strDownLevelLogonName, strPassword);
                        }
                        if (Rtn == 0 || Rtn == (int)EErrorCodes.CredentialNotMatched || Rtn == 1312)
                        {
                            if (System.IO.Directory.Exists("\\\\" + sPath_HostIP))
                            {
                                if (Rtn == 1312)
                                    nLogonstatus = 0;
                                else
                                    nLogonstatus = Rtn;
                                IsConnected_withHost = true;
                                return true;
                            }
                            else
                                IsConnected_withHost = false;
                        }
                        else
                        {
                            Connectionstatus = false;
                        }
                    }
                }

                if (!IsConnected_withHost)
                {
                    if (Rtn == 0)
                        Connectionstatus = false;
                }
                // Reached only when no attempt was verified; Connectionstatus is still false, so
                // the method returns false with the last connect code in nLogonstatus.
                nLogonstatus = Rtn;
            }
            catch (Exception ex)
            {
                // Exceptions, for example from a null server or share name, are recorded here and
                // the method returns false; nLogonstatus keeps whatever it held when the exception
                // was thrown.
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = "Logon Status Code : " + nLogonstatus.ToString() + "  Error : " + ex.Message ;
            }
            return Connectionstatus;
        }

        /// <summary>
        /// Force-cancels every connection this class may have made to the server: the bare server
        /// name, its IPC$ share, and the server plus Folderpath, the last one both with and without
        /// CONNECT_UPDATE_PROFILE. Return codes are ignored and exceptions swallowed, so cancelling
        /// a connection that does not exist is not an error.
        /// </summary>
        public void CloseConnection(string strFileServerIP, string Folderpath)
        {
            try
            {

                string _path;
                // Accepts the server with or without its leading '\\'.
                if (!strFileServerIP.StartsWith("\\\\"))
                {
                    _path = "\\\\" + strFileServerIP;
                }
                else
                {
                    _path = strFileServerIP;
                }
                WNetCancelConnection2(_path, 0, 1);
                WNetCancelConnection2(_path + "\\IPC$", 0, 1);
                // Folderpath is appended with no separator, so it must start with a backslash:
                // '\\srv' with '\Data' gives '\\srv\Data'.
                WNetCancelConnection2(_path + Folderpath, 0, 1);
                // CONNECT_UPDATE_PROFILE also removes any persistent record of the connection.
                WNetCancelConnection2(_path + Folderpath, CONNECT_UPDATE_PROFILE, 1);
                GC.SuppressFinalize(this);
                // Blocks the calling thread for one second; CheckOrCreateConnection reconnects
                // right after this returns.
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pings the host part of a path with a 5000 ms timeout and returns true only on a Success
        /// reply; lookup or ping exceptions return false, with the message in ObjErrorDetail.
        /// </summary>
        public bool CheckNetAvailability(string str_SystemPath, ref ErrorDetail ObjErrorDetail)
        {
            bool bRetVal = false;
            try
            {
                string stringipname = "";
                // Splitting on '\' leaves one empty entry per leading backslash. '\\srv\share'
                // gives '', '', 'srv', 'share', hence index 2, and '\srv\share' needs index 1.
                // Anything else is taken as the host itself.
                if (str_SystemPath.StartsWith("\\\\"))
                {
                    stringipname = str_SystemPath.Split('\\')[2];
                }
                else if (str_SystemPath.StartsWith("\\"))
                {
                    stringipname = str_SystemPath.Split('\\')[1];
                }
                else
                {
                    stringipname = str_SystemPath;
                }
                using (System.Net.NetworkInformation.Ping myPing = new System.Net.NetworkInformation.Ping())
                {
                    System.Net.NetworkInformation.PingReply reply = myPing.Send(stringipname, 5000);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        bRetVal = true;
                    }
                }

            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return bRetVal;
        }
        /// <summary>
        /// Returns the opposite form of the address. An IP is reverse-resolved to a host name, and
        /// a name is resolved to the first address in the list DNS returns. On an empty list the
        /// input comes back unchanged; on an exception it does too, with the message in
        /// ObjErrorDetail.
        /// </summary>
        public string GetIPorHost(string strHost, ref ErrorDetail ObjErrorDetail)
        {
            string strRetVal = strHost;
            try
            {
                if (bIsIPAddress(strHost, ref ObjErrorDetail))
                {
                    IPHostEntry hostEntry = Dns.GetHostByAddress(strHost);
                    strRetVal = hostEntry.HostName;
                }
                else
                {
                    IPAddress[] addresslist = Dns.GetHostAddresses(strHost);

                    if (addresslist.Count() > 0)
                    {
                        strRetVal = addresslist[0].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return strRetVal;
        }
        /// <summary>
        /// True when IPAddress.Parse accepts the string, which covers IPv4 and IPv6 text; a parse
        /// failure just yields false and leaves ObjErrorDetail untouched.
        /// </summary>
        public bool bIsIPAddress(string strHost, ref ErrorDetail ObjErrorDetail)
        {
            Boolean bRetVal = false;
            try
            {
                IPAddress.Parse(strHost);
                bRetVal = true;
            }
            catch
            {
                bRetVal = false;
            }
            return bRetVal;
        }

        /// <summary>
        /// Appends one line to a log file: the timestamp, FilePath and Error, separated by three
        /// spaces. bIsFailed takes precedence over bIsSQL, and with neither set the connection log
        /// is used. The default folder is Logs beside the executing assembly and is created on
        /// demand; any I/O error is swallowed.
        /// </summary>
        public void WriteErrorLog(string FilePath, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            try
            {
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    LogFolderpath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + "\\Logs";
                }
                if (!System.IO.Directory.Exists(LogFolderpath))
                {
                    System.IO.Directory.CreateDirectory(LogFolderpath);
                }
                if (bIsFailed)
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\FailedFile.txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
                else if (bIsSQL)
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\SQLInsertionLog.txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
                else
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\DCLogs_Connection.txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Connects to '\\' plus Hostname, which CheckOrCreateConnection passes as a 'server\share'
        /// path. No local device is given and flags are 0, so the connection is neither persisted
        /// nor prompted for. Returns the Win32 code, 0 on success.
        /// </summary>
        public static int ConnectIPCWNetAddConnection3(string Hostname, string UserName, string Password)
        {
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = ((int)ResourceType.RESOURCETYPE_ANY);
            nr.RemoteName = @"\\" + Hostname;
            return WNetAddConnection3(IntPtr.Zero, ref nr, Password, UserName, 0);
        }

        /// <summary>
        /// Maps unc to a drive letter such as 'Z:' through WNetAddConnection2. dwType stays 0,
        /// which is RESOURCETYPE_ANY, and flags 0 mean the mapping is not remembered across logons.
        /// Returns the raw Win32 code.
        /// </summary>
        public int MapNetworkDrive(string unc, string drive, string user, string password)
        {
            NETRESOURCE n = new NETRESOURCE();

            n.LocalName = drive;     // Drive.
            n.RemoteName = unc;      // UNC path.
            n.Provider = null;       // Use default provider.

            return WNetAddConnection2(ref n, password, user, 0);
        }
        #endregion
    }
}
