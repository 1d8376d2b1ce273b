/*
 * Holds two static file helpers and a base-path property. TranslateUncToLogicalPath maps a UNC
 * path to the share's local path on its server by querying Win32_Share over WMI. It tries first as
 * the current identity and then with the given credentials, and caches each server-and-share
 * result for the life of the process. CommitToFile writes text to a uniquely named file in a
 * per-profile cache folder under ExecutionPath and moves older files with the same extension to a
 * TempFileServer folder. The constructor only stores a connection string and credentials.
 */
using System;
using System.Management;
using System.IO;

using System.Collections.Generic;
using System.Linq;

namespace DistributionServer
{
    internal class SqlHelper
    {
        #region Variables

        /// <summary>
        /// Set once in the constructor; the static methods below do not read them.
        /// </summary>
        private string _centralizedConnectionString { get; set; }
        private string _computerUserName { get; set; }
        private string _computerPassword { get; set; }

        /// <summary>
        /// Static cache from 'server\share' to the local path reported by Win32_Share. It is shared
        /// by all callers and never cleared, so a share is queried once per process unless its
        /// lookup fails.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> UNCToLogicalPath = new System.Collections.Generic.Dictionary<string, string>();

        #endregion
        #region Constructor
        public SqlHelper(string centralizedSqlConnectionString, string computerUserName, string computerPassword)
        {
            _centralizedConnectionString = centralizedSqlConnectionString;
            _computerUserName = computerUserName;
            _computerPassword = computerPassword;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Example: '\\srv\Data\a\b.txt', where share Data has local path 'D:\Shares\Data', yields
        /// 'D:\Shares\Data\a\b.txt'. Any failure, too few parts or an unknown share returns uncPath
        /// unchanged.
        /// </summary>
        public static string TranslateUncToLogicalPath(string uncPath, string userName, string password)
        {
            try
            {
                // The long form "\\?\UNC\srv\share" is read as "\\srv\share", so parts[0] is the
                // server and parts[1] the share; uncPath itself stays as given.
                var parts = uncPath.Replace("\\\\?\\UNC\\", "\\\\").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                // '\\srv' alone has one part and cannot name a share.
                if (parts.Length < 2)
                    return uncPath;

                // The cache is keyed by server and share, as shares on different servers may have
                // the same name.
                var shareKey = parts[0] + "\\" + parts[1];
                if (UNCToLogicalPath.ContainsKey(shareKey))
                {
                    // Trailing backslashes are cut to exactly one, so the first remaining part is
                    // appended directly and later parts get a separator: 'D:\Shares\Data\' + 'a',
                    // then '\b.txt'.
                    var logicalPath = UNCToLogicalPath[shareKey].TrimEnd('\\') + "\\";

                    for (int i = 2; i < parts.Length; i++)
                    {
                        logicalPath = !logicalPath.EndsWith("\\") ? logicalPath + "\\" + parts[i] : logicalPath + parts[i];
                    }
                    return logicalPath;
                }

                // The first attempt connects as the current process identity, with no explicit
                // credentials.
                ManagementScope scope = new ManagementScope(@"\\" + parts[0] + @"\root\cimv2");
                // In a WQL string literal a backslash is written twice, so this text names
                // '\\srv\share', and single quotes in the share name are escaped the same way. The
                // query matches the share by its bare name or by that full UNC form.
                var uncShareName = @"\\\\" + parts[0] + @"\\" + parts[1].Replace("'", "\\'");

                SelectQuery query = new SelectQuery(@"Select * From Win32_Share Where Name = '" + parts[1].Replace("'", "\\'") + @"' or Name = '" + uncShareName + @"'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection queryCollection = null;

                // A failure of the first query is swallowed and treated like an empty result,
                // which triggers the credentialed retry.
                try
                {
                    queryCollection = searcher.Get();
                }
                catch { }

                if (queryCollection == null || queryCollection.Count <= 0)
                {
                    // The first searcher and its result are released before the retry replaces them.
                    searcher.Dispose();
                    if (queryCollection != null)
                        queryCollection.Dispose();
                    scope = new ManagementScope(@"\\" + parts[0] + @"\root\cimv2");

                    // The retry impersonates with the given userName and password; an exception
                    // here is caught by the outer handler and uncPath is returned.
                    ConnectionOptions connectoptions = new ConnectionOptions();
                    connectoptions.Impersonation = ImpersonationLevel.Impersonate;
                    connectoptions.Username = userName;
                    connectoptions.Password = password;

                    scope.Options = connectoptions;

                    query = new SelectQuery(@"Select * From Win32_Share Where Name = '" + parts[1].Replace("'", "\\'") + @"' or Name = '" + uncShareName + @"'");
                    searcher = new ManagementObjectSearcher(scope, query);
                    queryCollection = searcher.Get();
                }

                string returnPath = string.Empty;
                string path = string.Empty;

                // If several shares match, the path of the last one wins.
                foreach (ManagementObject share in queryCollection)
                {
                    returnPath = share["path"].ToString();
                    path = share["path"].ToString();
                    share.Dispose();
                }
                searcher.Dispose();
                queryCollection.Dispose();

                // With no such share there is no local path: the input is returned and nothing cached.
                if (string.IsNullOrEmpty(path))
                    return uncPath;

                // Remaining segments are appended as in the cached path, for example
                // 'D:\Shares\Data' + '\a' + '\b.txt'.
                if (parts.Length > 2)
                {
                    for (int i = 2; i < parts.Length; i++)
                    {
                        returnPath = !returnPath.EndsWith("\\") ? returnPath + "\\" + parts[i] : returnPath + parts[i];
                    }
                }

                // Only the bare share path is cached; the trailing segments are rebuilt on each
                // hit.
                UNCToLogicalPath.Add(shareKey, path);
                return returnPath;
            }
            catch (Exception)
            {
                return uncPath;
            }
        }
        /// <summary>
        /// Returns the full path of the new file, or null if creating the folder or writing the
        /// file fails. With an empty ProfileName the file goes straight into the cache folder.
        /// </summary>
        public static string CommitToFile(string interimFileContent, string extension = ".dag", string ProfileName = "")
        {
            // GetRandomFileName returns an 8.3-style name; removing its dot and adding extension
            // gives a name like 'ab12cd34ef5.dag'.
            var fileName = Path.GetRandomFileName().Replace(".", "") + extension;
            try
            {
                
                if (!Directory.Exists(ExecutionPath + "\\DDCModule\\cache\\" + ProfileName))
                {
                    Directory.CreateDirectory(ExecutionPath + "\\DDCModule\\cache\\" + ProfileName + "\\");
                }
                File.WriteAllText(ExecutionPath + "\\DDCModule\\cache\\" + ProfileName + "\\" + fileName, interimFileContent);

                string destinationFolder = ExecutionPath + "\\DDCModule\\cache\\TempFileServer\\" + ProfileName;
                string destinationCaheFolder = ExecutionPath + "\\DDCModule\\cache\\" + ProfileName;

                // Housekeeping errors, such as a name that already exists in the destination, are
                // swallowed, and the new file's path is still returned.
                try
                {
                    if (!Directory.Exists(destinationFolder))
                    {
                        Directory.CreateDirectory(destinationFolder + "\\");
                    }
                    if (Directory.Exists(destinationCaheFolder))
                    {
                        DirectoryInfo dInfo = new DirectoryInfo(destinationCaheFolder);
                        // The files written before this one, oldest first, so the last entry is the newest of them.
                        List<FileInfo> lstFIles = dInfo.GetFiles("*" + extension).Where(file => file.Name != fileName).OrderBy(file => file.LastWriteTime).ToList();
                        if (lstFIles.Count > 0)
                        {
                            // When there are more than five of them, they are moved to TempFileServer;
                            // the one just written stays.
                            if (lstFIles.Count > 5)
                            {
                                foreach (var item in lstFIles)
                                {
                                    File.Move(item.FullName, destinationFolder + "\\" + item.Name);
                                }
                            }
                            else
                            {
                                // Example: three older files whose newest was written 2 minutes
                                // ago are all moved; if that newest one is 30 seconds old, all of
                                // them stay until a later call.
                                if ((DateTime.Now - lstFIles.LastOrDefault().LastWriteTime).TotalMinutes > 1) // Only one minute delay for deletion.
                                {
                                    foreach (var item in lstFIles)
                                    {
                                        File.Move(item.FullName, destinationFolder + "\\" + item.Name);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    
                }

                return ExecutionPath + "\\DDCModule\\cache\\" + ProfileName + "\\" + fileName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Computed on every read from the entry assembly's location: a trailing backslash is
        /// forced on, then Directory.GetParent and its Parent are taken. The cache folders are
        /// created under the result.
        /// </summary>
        public static string ExecutionPath
        {
            get
            {
                string location = System.Reflection.Assembly.GetEntryAssembly().Location.TrimEnd('\\');
                return System.IO.Directory.GetParent(location.EndsWith("\\") ? location : location + "\\").Parent.FullName;
            }
        }

        #endregion
    }
}
