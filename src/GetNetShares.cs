/*
 * Enumerates server-side SMB information through netapi32: the shares a server publishes, the
 * files open on it and the sessions connected to it, each returned as a list of managed structs.
 * Each Build method calls its enum function with MAX_PREFERRED_LENGTH so the API allocates the
 * buffer. It then walks that buffer one struct size at a time with Marshal.PtrToStructure and
 * releases it with NetApiBufferFree. Only the share enumeration loops on ERROR_MORE_DATA with a
 * resume handle; the file and session lists each come from a single call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DistributionServer
{
    public class GetNetShares
    {
        #region Structures

        /// <summary>
        /// Must match the native level-2 share record field for field, because the buffer is read
        /// by position; NetShareEnum is called with level 2 to get this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NetName;

            public int ShareType;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;

            public int Permissions;

            public int MaxUsers;

            public int CurrentUsers;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
        }

        /// <summary>
        /// Level-3 open-file record; fi3_id is the value NetFileClose takes. Its strings are marked
        /// LPWStr, so they read as Unicode despite CharSet.Auto.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct FILE_INFO_3
        {
            public int fi3_id;
            public int fi3_permission;
            public int fi3_num_locks;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string fi3_pathname;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string fi3_username;
        }
        #endregion Structures

        #region Functions
        /// <summary>
        /// resume_handle is passed as IntPtr.Zero, so enumeration cannot be resumed and
        /// BuildNetFileEnumList gets a single batch.
        /// </summary>
        [DllImport("netapi32.dll", EntryPoint = "NetFileEnum", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetFileEnum(string servername, string basepath, string username, int level, ref IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries, IntPtr resume_handle);

        [DllImport("netapi32", EntryPoint = "NetShareEnum", CharSet = CharSet.Unicode)]
        protected static extern int NetShareEnum(string lpServerName, int dwLevel, out IntPtr lpBuffer, int dwPrefMaxLen, out int entriesRead, out int totalEntries, ref int hResume);
        #endregion Functions

        #region Constants
        /// <summary>
        /// -1 asks the API to allocate a buffer large enough for all entries, rather than using a
        /// size chosen by the caller.
        /// </summary>
        protected const int MAX_PREFERRED_LENGTH = -1;
        #endregion Constants

        #region Enums
        //ERROR_MORE_DATA = Remaining Data Available
        public enum NERR : int
        {
            /// <summary>
            /// Status codes as int, several taken from NET_API_STATUS so the two enums agree;
            /// NERR_BASE entries are offsets, for example NERR_BufTooSmall is 2100 + 23 = 2123.
            /// </summary>
            NERR_Success = (int)NET_API_STATUS.NERR_Success,
            ERROR_MORE_DATA = (int)NET_API_STATUS.ERROR_MORE_DATA,
            ERROR_NO_BROWSER_SERVERS_FOUND = 6118,
            ERROR_INVALID_LEVEL = (int)NET_API_STATUS.ERROR_INVALID_LEVEL,
            ERROR_ACCESS_DENIED = (int)NET_API_STATUS.ERROR_ACCESS_DENIED,
            ERROR_INVALID_PARAMETER = (int)NET_API_STATUS.ERROR_INVALID_PARAMETER,
            ERROR_NOT_ENOUGH_MEMORY = (int)NET_API_STATUS.ERROR_NOT_ENOUGH_MEMORY,
            ERROR_NETWORK_BUSY = 54,
            ERROR_BAD_NETPATH = 53,
            ERROR_NO_NETWORK = 1222,
            ERROR_INVALID_HANDLE_STATE = 1609,
            ERROR_EXTENDED_ERROR = 1208,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23)
        }

        /// <summary>
        /// These uint codes are cast to int and compared with the results of the enum calls;
        /// ERROR_MORE_DATA and NERR_Success decide which buffers are read.
        /// </summary>
        public enum NET_API_STATUS : uint
        {
            NERR_Success = 0,
            NERR_InvalidComputer = 2351,
            NERR_NotPrimary = 2226,
            NERR_SpeGroupOp = 2234,
            NERR_LastAdmin = 2452,
            NERR_BadPassword = 2203,
            NERR_PasswordTooShort = 2245,
            NERR_UserNotFound = 2221,
            ERROR_ACCESS_DENIED = 5,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_NAME = 123,
            ERROR_INVALID_LEVEL = 124,
            ERROR_MORE_DATA = 234,
            ERROR_SESSION_CREDENTIAL_CONFLICT = 1219
        }
        #endregion Enums

        #region Functions

        [DllImport("netapi32.dll", EntryPoint = "NetFileClose", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetFileClose(string servername, int id);

        /// <summary>
        /// Strings are marshalled explicitly as Unicode pointers because no CharSet is set; null
        /// client and user names list sessions from every client and user.
        /// </summary>
        [DllImport("netapi32.dll", EntryPoint = "NetSessionEnum", SetLastError = true)]
        public static extern int NetSessionEnum([In, MarshalAs(UnmanagedType.LPWStr)] string ServerName, [In, MarshalAs(UnmanagedType.LPWStr)] string UncClientName, [In, MarshalAs(UnmanagedType.LPWStr)] string UserName, int Level, out IntPtr bufptr, int prefmaxlen, ref int entriesread, ref int totalentries, ref int resume_handle);



        /// <summary>
        /// Releases a buffer that a netapi32 enum call allocated; each Build method calls it on the
        /// buffer it has read.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr Buffer);


        /// <summary>
        /// Level-502 session record; field order must match the native layout, because it is read
        /// by position from the NetSessionEnum buffer.
        /// </summary>
        public struct SESSION_INFO_502
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_cname;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_username;
            public uint si502_num_opens;
            public uint si502_time;
            public uint si502_idle_time;
            public uint si502_user_flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_cltype_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_transport;

        }



        /// <summary>
        /// Return list of sessions for given server name. 
        /// </summary>
        /// <param name="server">Name of server where to find sessions.</param>
        /// <returns></returns>
        public static List<SESSION_INFO_502> BuildNetSessionEnumList(string server)
        {
            // Exactly one NetSessionEnum call is made, and its entries are read when the status is
            // success or ERROR_MORE_DATA.
            List<SESSION_INFO_502> SessionList = new List<SESSION_INFO_502>();
            IntPtr bufptr;
            int status = 0;
            int entriesread = 0;
            int totalentries = 0;
            int resume_handle = 0;
            SESSION_INFO_502[] SInfo502Array = new SESSION_INFO_502[0];


            // 502 is the info level of SESSION_INFO_502.
            status = NetSessionEnum(server, null, null, 502, out bufptr, MAX_PREFERRED_LENGTH, ref entriesread, ref totalentries, ref resume_handle);
            // Sized from entriesread, the count of records placed in the returned buffer.
            SInfo502Array = new SESSION_INFO_502[entriesread];
            // 0 = NERR_SUCCESS. 234 = MoreData (it is OK. WE HAVE ALL DATA).

            if (status == (int)NET_API_STATUS.ERROR_MORE_DATA || status == (int)NET_API_STATUS.NERR_Success)
            {
                // Records lie back to back: record i starts at bufptr + i *
                // Marshal.SizeOf(SESSION_INFO_502), so the offset advances by one struct size per
                // step.
                long offset = bufptr.ToInt64();
                for (int i = 0; i < entriesread; i++)
                {
                    SESSION_INFO_502 tmpSinfo502 = (SESSION_INFO_502)Marshal.PtrToStructure(new IntPtr(offset), typeof(SESSION_INFO_502));
                    SInfo502Array[i] = tmpSinfo502;
                    offset = offset + Marshal.SizeOf(typeof(SESSION_INFO_502));
                    SessionList.Add(tmpSinfo502);
                }
            }
            // Frees the buffer whatever the status; PtrToStructure has already copied the strings
            // into managed strings, so the list stays valid.
            NetApiBufferFree(bufptr);

            return SessionList;
        }

        /// <summary>
        /// enum for NetFileEnum.
        /// </summary>
        /// <param name="servername">Sever name where to find open files. Format: "\\ServerName".</param>
        /// <returns></returns>
        public static List<FILE_INFO_3> BuildNetFileEnumList(string server)
        {
            // Only status 0 reads and frees the buffer; any other status, ERROR_MORE_DATA
            // included, gives an empty list.
            List<FILE_INFO_3> FilesList = new List<FILE_INFO_3>();
            int entriesread, totalentries;
            IntPtr bufptr = IntPtr.Zero;
            FILE_INFO_3 FI3 = new FILE_INFO_3();

            if (NetFileEnum(server, null, null, 3, ref bufptr, MAX_PREFERRED_LENGTH, out entriesread, out totalentries, IntPtr.Zero) == 0)
            {
                for (int i = 0; i < entriesread; i++)
                {
                    // The address is bufptr + i * struct size in 64-bit arithmetic, so entry 2
                    // starts two struct sizes past bufptr.
                    FI3 = (FILE_INFO_3)Marshal.PtrToStructure(new IntPtr(bufptr.ToInt64() + (i * Marshal.SizeOf(FI3))), typeof(FILE_INFO_3));
                    FilesList.Add(FI3);
                }
                NetApiBufferFree(bufptr);
            }
            return FilesList;
        }

        /// <summary>
        /// List of shares.
        /// </summary>
        /// <param name="server">Server name where to find shares. Fotmat: "\\ServerName".</param>
        /// <returns></returns>
        public static List<SHARE_INFO_2> BuildNetShareEnumList(string server)
        {
            // Loops while NetShareEnum reports ERROR_MORE_DATA, passing shareenumresumehandle back
            // so each call continues where the last one ended; every batch's entries are appended
            // in order.
            List<SHARE_INFO_2> SharesList = new List<SHARE_INFO_2>();
            int entriesread, totalentries;
            int ret;
            int shareenumresumehandle = 0;

            do
            {
                // A fresh buffer pointer for each call, freed at the end of the same iteration.
                IntPtr bufptr = new IntPtr();
                ret = NetShareEnum(server, 2, out bufptr, MAX_PREFERRED_LENGTH, out entriesread, out totalentries, ref shareenumresumehandle);
                if (entriesread > 0)
                {
                    Type siType = typeof(SHARE_INFO_2);
                    int iStructSize = Marshal.SizeOf(siType);
                    // lpEnd is one past the last record: 3 entries of size s starting at p give
                    // records at p, p+s and p+2s, and the loop stops at p+3s. Int64 keeps the sum
                    // from overflowing with 64-bit addresses.
                    for (Int64 lpItem = bufptr.ToInt64(), lpEnd = lpItem + (entriesread * iStructSize); lpItem < lpEnd; lpItem += iStructSize)
                    {
                        SHARE_INFO_2 shi = (SHARE_INFO_2)Marshal.PtrToStructure(new IntPtr(lpItem), siType);
                        SharesList.Add(shi);
                    }
                }
                // Called on every iteration, even when no entries were read.
                NetApiBufferFree(bufptr);
            }
            while (ret == (int)(NET_API_STATUS.ERROR_MORE_DATA));

            return SharesList;
        }
        #endregion
    }
}
