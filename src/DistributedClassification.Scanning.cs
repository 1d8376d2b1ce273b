/*
 * Scans files for a classification profile and maps share paths to the local folders on the hosts
 * that serve them. For Windows, share mapping asks the server's WMI Win32_Share class for the
 * share's folder and then appends the remaining path segments; for Linux and Unix it looks the
 * path up in a configured share list. GetSensitive and GetSensitiveFolder run a parallel loop over
 * the files. The folder variant writes tag and metadata alternate data streams onto each file,
 * collects one output row per tagged file into interim text, and commits that text in batches
 * through SqlHelper.CommitToFile, while failures become rows or FailedFiles entries. The parallel
 * bodies guard shared counters, lists and tables with the Locker_ objects. ReadImageFiles turns a
 * folder of images into BMP streams and deletes the images, and ProcessImageFiles runs OCR over
 * such streams and joins the text.
 */
#region Namespace
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using XMLManager;
using System.Security;
using System.Data.SQLite;
using Renci.SshNet;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.Reflection;
using DDEngine;
using SysazoDDCPro;
using System.Text;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Drawing;
using System.Threading.Tasks;
#endregion

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {

        #region File Path And Share Name handling Function


        ///  <summary>
        ///  Get Logical Path From Network Path
        ///  </summary>
        ///  <param name="UNCPath">Network path add here</param>
        ///  <param name="DomainNameWithUserName">Please enter domain name with user name</param>
        ///  <param name="Password">Please enter password </param>
        ///  <returns>local path for get</returns>
        public string GetLogicalPathFromSharePath(string UNCPath, string DomainNameWithUserName, string Password, bool bIsFirst = false, bool bIsLocal = false)
        {
            // Stays empty unless the WMI query returns a share; if it is still empty after the
            // query, the input path is returned unchanged.
            string strLogicalPath = string.Empty;

            try
            {
                // This removes every "\\" pair, not only the leading one, so the split below sees
                // server first and share second; UNCPath itself stays as given.
                string strUNCPath = UNCPath.Replace("\\\\", "");
                // bIsLocal selects the branch that connects without credentials; only the retry in
                // the catch below sets it.
                if (!bIsLocal)
                {
                    // Example: "\\srv\data\a\b" becomes "srv\data\a\b" and splits to [srv, data,
                    // a, b], with the server at 0, the share at 1 and subfolders after that. Fewer
                    // than two parts leaves no share to look up, so the input is returned.
                    string[] strValues = strUNCPath.Split('\\').Where(str => !string.IsNullOrEmpty(str)).ToArray();
                    if (strValues.Length < 2)
                        return UNCPath;

                    ConnectionOptions cononnectSecure = new ConnectionOptions();
                    cononnectSecure.Username = DomainNameWithUserName;
                    cononnectSecure.Password = Password;
                    // The connection goes to the server named in the path, using the given domain
                    // credentials, so the share's folder is read from the host that serves it.
                    ManagementScope scope = new ManagementScope(@"\\" + strValues[0] + @"\root\cimv2", cononnectSecure);
                    // Single quotes in the share name are backslash-escaped so the name stays
                    // inside the WQL string literal.
                    SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '" + strValues[1].Replace("'", "\\'") + "'");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    {
                        // If the query matches more than one share, the last one wins. If it
                        // matches none, there is no local path and the input is returned.
                        foreach (ManagementObject share in searcher.Get())
                        {
                            strLogicalPath = share["path"].ToString();
                        }
                    }
                    if (string.IsNullOrEmpty(strLogicalPath))
                        return UNCPath;
                    // Subfolders after the share are appended one by one, with a backslash added
                    // only when the path does not already end with one. Example: share data at
                    // "D:\Data" and [srv, data, a, b] give "D:\Data\a\b"; a drive root "D:\" gives
                    // "D:\a\b".
                    if (strValues.Length > 2)
                    {
                        for (int i = 2; i < strValues.Length; i++)
                        {
                            strLogicalPath = strLogicalPath.EndsWith("\\") ? strLogicalPath + strValues[i] : strLogicalPath + "\\" + strValues[i];
                        }
                    }
                }
                else
                {
                    // Same steps as the branch above, but with no ConnectionOptions, because this
                    // branch runs after WMI has refused credentials for a connection to the local
                    // machine.
                    string[] strValues = strUNCPath.Split('\\').Where(str => !string.IsNullOrEmpty(str)).ToArray();
                    if (strValues.Length < 2)
                        return UNCPath;

                    ManagementScope scope = new ManagementScope(@"\\" + strValues[0] + @"\root\cimv2");
                    SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '" + strValues[1].Replace("'", "\\'") + "'");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    {
                        foreach (ManagementObject share in searcher.Get())
                        {
                            strLogicalPath = share["path"].ToString();
                        }
                    }
                    if (string.IsNullOrEmpty(strLogicalPath))
                        return UNCPath;
                    if (strValues.Length > 2)
                    {
                        for (int i = 2; i < strValues.Length; i++)
                        {
                            strLogicalPath = strLogicalPath.EndsWith("\\") ? strLogicalPath + strValues[i] : strLogicalPath + "\\" + strValues[i];
                        }
                    }
                }

                return strLogicalPath;
            }
            catch (Exception ex)
            {
                // bIsFirst is true only on the retry calls made below, so each top-level call
                // retries at most once. A failed retry returns the input path followed by ": " and
                // the error text, rather than throwing.
                if (!bIsFirst)
                {
                    // WMI rejects user credentials when the target is the local machine, and that
                    // message switches the retry to the credential-free branch.
                    if (ex.Message.Contains("User credentials cannot be used for local connections"))
                    {
                        bIsLocal = true;
                        return GetLogicalPathFromSharePath(UNCPath, "", "", true, bIsLocal);
                    }
                    else
                    {
                        string strUserName = DomainNameWithUserName.Split('\\').Last();
                        return GetLogicalPathFromSharePath(UNCPath, strUserName, Password, true);
                    }
                }
                else
                {
                    return UNCPath + ": " + ex.Message;
                }
            }


        }
        /// <summary>
        /// Maps a Linux or Unix share path to its logical path using the first m_UnixShareInfo
        /// entry whose SharePath appears anywhere in the given path. Example: an entry with
        /// SharePath "/mnt/data" and LogicalPath "/export/data" turns "/mnt/data/a/b" into
        /// "/export/data/a/b".
        /// </summary>
        public string GetLogicalPathFromSharePathInLinuxAndUnix(string SharePath) //In linux & unix
        {
            string strLogicalPath = string.Empty;
            try
            {
                UnixShareInfo FoundObj = m_UnixShareInfo.Find(x => SharePath.Contains(x.SharePath));
                if (FoundObj != null)
                    strLogicalPath = FoundObj.LogicalPath;

                // Removing the share part leaves the subfolder part. When no entry matched,
                // FoundObj is null, the exception raised here is caught, and the result is an
                // empty string.
                string strSubFolder = SharePath.Replace(FoundObj.SharePath, "");
                if (!string.IsNullOrEmpty(strSubFolder))
                {
                    // A remainder of two characters or fewer is not appended, so a path that only
                    // adds a trailing separator maps to the bare logical path.
                    if (strSubFolder.Length > 2)
                        strLogicalPath += strSubFolder;
                }
            }
            catch (Exception ex)
            {

            }
            return strLogicalPath;
        }
        #endregion

        #region Get Sensitive/Personal Function
        /// <summary>
        /// Scans Files for one profile by handing each file to FileScanTask.ScanFile in parallel,
        /// then commits whatever interim output the task left. The FileServer argument is not used
        /// as given; it is replaced by m_FileServer.
        /// </summary>
        public void GetSensitive(Profile ObjProfile, IEnumerable<FileInfo> Files, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, string FileServer = "", int ProfileID = 0, bool bIsFirst = true)
        {
            FileServer = m_FileServer;

            SshClient ObjSshClient = null;
            if (m_ComponentType == "linux")
            {
                // The SSH connection is opened only for Linux components; ScanFile sets the tags
                // over it.
                ObjSshClient = m_LinuxExtAttribute.LinuxSSHConnection(m_LinuxIP, m_LinuxUserWithDomainName, m_LinuxPassword);
            }
            WriteErrorLog("Thread Count : " + THREADCOUNT.ToString(), "", m_LogFolderpath, false, false);

            try
            {
                // The body runs on up to THREADCOUNT threads, one ScanFile call a file. Every
                // write to shared state in it is guarded by one of the Locker_ objects, and the
                // task's strInterimFileContent and iLocalFileCount change only under Locker_Tags.
                FileScanTask task = new FileScanTask
                {
                    owner = this,
                    ObjProfile = ObjProfile,
                    FileServer = FileServer,
                    ProfileID = ProfileID,
                    bIsFirst = bIsFirst,
                    IRegexProfileCollection = IRegexProfileCollection,
                    IStringProfileCollection = IStringProfileCollection,
                    ICaseStringProfileCollection = ICaseStringProfileCollection,
                    ObjSshClient = ObjSshClient
                };
                // Parallel.ForEach returns only after every file has been handed to ScanFile; if
                // any body throws, the loop throws instead and the flush below is skipped.
                Parallel.ForEach(Files, new ParallelOptions { MaxDegreeOfParallelism = THREADCOUNT }, task.ScanFile);

                // Output that the task did not commit in batches during the loop is written here,
                // so the last partial batch is kept.
                if (!string.IsNullOrEmpty(task.strInterimFileContent))
                {
                    SqlHelper.CommitToFile(task.strInterimFileContent, m_Extension, m_ProfileName);
                    task.strInterimFileContent = string.Empty;
                    GC.Collect();
                }
                DeleteInsensitiveFile();
                // The counters are read after all workers have finished, so the summary needs no
                // lock.
                WriteErrorLog("Profile Name : " + m_ProfileName + " Total Classified Files Counts : " + m_ScannedFilesCount.ToString() + "  Total Failed Files Count : " + m_FailedFilesCount.ToString() + " Total Size : " + dScannedFileInGB.ToString() + " GB", "", m_LogFolderpath, false, false);
            }
            catch (Exception ex)
            {
                // Parallel.ForEach wraps body exceptions in an AggregateException whose message
                // starts with this text. Such a failure is recorded as one DS row against the
                // folder of the last file in Files, not as one row per file.
                if (ex.Message.StartsWith("One or more errors occurred"))
                {
                    lock (Locker_FailedFilesCount)
                    {
                        {
                            InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, Files.Last().DirectoryName, ex.Message, System.DateTime.Now, "", FileServer, ProfileID);
                        }
                    }
                }
                WriteErrorLog("Get GetSensitive Function : ", ex.Message, m_LogFolderpath, false, false);
            }
            // The SSH connection is closed once the files are scanned, on both paths above.
            if (ObjSshClient != null)
            {
                ObjSshClient.Dispose();
            }


        }
        /// <summary>
        /// Scans files in parallel like GetSensitive, but does the per-file work inline. It writes
        /// the folder tags from m_FolderTags, which are the same for every file, into alternate
        /// data streams, keeps each file's timestamps, and appends one output row per tagged file.
        /// The FileServer argument is replaced by m_FileServer.
        /// </summary>
        public void GetSensitiveFolder(Profile ObjProfile, IEnumerable<FileInfo> Files, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, string FileServer = "", int ProfileID = 0, bool bIsFirst = true)
        {
            // Shared by all iterations of the loop below; both are changed only inside lock
            // (Locker_Tags) and after the loop has ended.
            string strInterimFileContent = string.Empty;
            int iLocalFileCount = 0;
            FileServer = m_FileServer;
            // Read once here; its Location decides whether missing files are logged as RC rows
            // with reclassify messages or as DS rows.
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            try
            {
                Parallel.ForEach(Files, new ParallelOptions { MaxDegreeOfParallelism = THREADCOUNT }, (objFileInfo, state) =>
                {
                    try
                    {
                        //Update multi thread count wise 
                        if (m_bIsThreadRunning == false)
                        {
                            // When m_bIsThreadRunning is cleared, each iteration that still starts
                            // calls Break, which lets iterations for earlier items finish but
                            // starts no later ones. This iteration itself goes on to process its
                            // file.
                            Interlocked.Increment(ref iLoopCount);
                            ErrorString = "Last scan stopped before completion ";
                            WriteErrorLog("Stop Working ! ", "", m_LogFolderpath, false, false);
                            state.Break();

                            // After more than ten such iterations the counter is reset and Stop is
                            // called. ParallelLoopState throws InvalidOperationException when Stop
                            // follows Break, and the catch at the end of the body ignores exactly
                            // that message.
                            if (iLoopCount > 10)
                            {
                                iLoopCount = 0;
                                state.Stop();
                            }
                        }
                        // A listed path that is not an existing file, such as a subfolder, gets a
                        // not-found row and is skipped.
                        if (!File.Exists(objFileInfo.FullName))
                        {
                            // Skip the folder in case of subfolder encountered in the input list

                            lock (Locker_FailedFilesCount)
                            {
                                // FileServer is one variable shared by all iterations, so it is
                                // reset to m_FileServer before the row, replacing any server taken
                                // from an earlier failing path.
                                if (FileServer == "")
                                {
                                    FileServer = m_FileServer;
                                }
                                FileServer = m_FileServer;
                                {
                                    try
                                    {
                                        // Reading IsReadOnly picks the message: if it throws, the
                                        // row says access was denied instead of not found. The RC
                                        // or DS kind follows the executing assembly's file name.
                                        bool ReadOnly = objFileInfo.IsReadOnly;
                                        if (executingAssembly.Location.EndsWith("SysazoDDCExt.exe"))
                                            InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Selected file could not be found.", System.DateTime.Now, "", FileServer, ProfileID);
                                        else
                                            InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be found.", System.DateTime.Now, "", FileServer, ProfileID);

                                    }
                                    catch (Exception ex)
                                    {
                                        if (executingAssembly.Location.EndsWith("SysazoDDCExt.exe"))
                                            InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", System.DateTime.Now, "", FileServer, ProfileID);
                                        else
                                            InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be access.", System.DateTime.Now, "", FileServer, ProfileID);

                                    }
                                }
                            }

                            return;
                        }

                        // Every file that exists adds to dScannedFileInGB, even one that is later
                        // rejected as unsupported or unchanged. Example: a 50 MB file adds 50 /
                        // 1024 ≈ 0.049 GB.
                        lock (Locker_FileSizeCount)
                        {
                            double FileSizeInMB = objFileInfo.Length / 1024f / 1024f;
                            dScannedFileInGB = dScannedFileInGB + FileSizeInMB / 1024;
                            if (objFileInfo.Extension.Equals(".mht", StringComparison.OrdinalIgnoreCase) && FileSizeInMB > 80) //For MHT as throughing FileSystemException, Hence Partial Content 
                            {
                                InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File too large to open.", System.DateTime.Now, "", FileServer, ProfileID);
                                // This return leaves only this file's iteration, and the lock is
                                // released as the block exits.
                                return;
                            }
                        }

                        #region Added New

                        // An unsupported extension gets one DS row and nothing else. Extension
                        // includes the leading dot.
                        if (NotSupportedFileExtention.Contains(objFileInfo.Extension))
                        {
                            lock (Locker_FailedFilesCount)
                            {
                                if (FileServer == "")
                                {
                                    FileServer = m_FileServer;
                                }
                                FileServer = m_FileServer;
                                {
                                    InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File type is not supported.", System.DateTime.Now, "", FileServer, ProfileID);
                                }
                            }
                        }
                        #endregion
                        else if (!checkNewOrModified(ObjProfile, objFileInfo, ObjProfile.ProfileChecksum.ToString(), bIsFirst, FileServer, ProfileID))
                        {
                            return;
                        }
                        else
                        {
                            // The times are read before any stream is written so they can be put
                            // back afterwards, leaving the file's write and access times as they
                            // were before the scan.
                            DateTime LastWrite = objFileInfo.LastWriteTime;
                            DateTime LastAccess = objFileInfo.LastAccessTime;
                            ErrorDetail ObjDetail = new ErrorDetail();

                            if (ObjDetail.bIsSuccess)
                            {
                                lock (Locker_Tags)
                                {
                                    // Counts every file that reaches this point, tagged or not,
                                    // toward the batch size used by the commits below.
                                    iLocalFileCount++;
                                    string strTags = m_FolderTags;

                                    // Long-form UNC prefixes become the usual form, so
                                    // "\\?\UNC\srv\data\a.txt" becomes "\\srv\data\a.txt".
                                    string strFileLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");

                                    if (m_ComponentType == "windows")
                                    {
                                        // For Windows components the path is rewritten to the
                                        // host's local path using the first share whose SharePath
                                        // prefixes it, compared case-insensitively. Example:
                                        // SharePath "\\srv\data" with LogicalPath "D:\Data" turns
                                        // "\\srv\data\a.txt" into "D:\Data\a.txt". When no share
                                        // matches, First throws and the empty catch keeps the UNC
                                        // form.
                                        IEnumerable<FSAShareInfo> DomainLevelSharedIFsaShareinfo = m_IFSAShareInfo.Where(share => strFileLogicalPath.ToLower().StartsWith(share.SharePath.ToLower()));
                                        try
                                        {
                                            string strSharePath = DomainLevelSharedIFsaShareinfo.First().SharePath;
                                            string strLogicalPath = DomainLevelSharedIFsaShareinfo.First().LogicalPath;
                                            int index = strFileLogicalPath.IndexOf(strSharePath, StringComparison.OrdinalIgnoreCase);
                                            strFileLogicalPath = strFileLogicalPath.Remove(index, strSharePath.Length);
                                            strFileLogicalPath = strFileLogicalPath.Insert(index, strLogicalPath);
                                        }
                                        catch
                                        {

                                        }
                                    }

                                    // A path that still starts with "?", meaning the prefix
                                    // without its leading backslashes, is converted the same way.
                                    if (strFileLogicalPath.StartsWith("?"))
                                    {
                                        strFileLogicalPath = strFileLogicalPath.Replace("?\\UNC\\", "\\\\");
                                    }
                                    // Tags shorter than 10 characters count as no tags: the path
                                    // is added to m_DeleteRecord, and the file's classification
                                    // streams are deleted instead of written.
                                    if (strTags.Length < 10)
                                    {
                                        strTags = "";
                                        m_DeleteRecord.Add(strFileLogicalPath);
                                        #region Delete alternate Data Streem
                                        // lp_ddc is read before it is deleted; the lp_comp stream
                                        // is removed as well only when lp_ddc holds "<mv>".
                                        if (PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc").Contains("<mv>"))
                                        {
                                            m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_comp");
                                        }
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_ddc");
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "pi");
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "DATE_SIZE");
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "ct");

                                        #endregion
                                    }
                                    else
                                    {
                                        #region Write Alternate Data in File
                                        string strdata = PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc");
                                        // Builds the last-write time as MM/dd/yyyy HH:mm:ss from
                                        // separate ToString calls.
                                        string strModifiedDate = LastWrite.ToString("MM") + "/" + LastWrite.ToString("dd") + "/" + LastWrite.ToString("yyyy") + " " + LastWrite.ToString("HH") + ":" + LastWrite.ToString("mm") + ":" + LastWrite.ToString("ss");
                                        // DATE_SIZE holds the profile checksum, the file's
                                        // last-write time from before the scan and its length in
                                        // bytes, each in its own element.
                                        string DATESIZE = "<PCHK>" + ObjProfile.ProfileChecksum + "</PCHK><DATE>" + strModifiedDate + "</DATE><SIZE>" + objFileInfo.Length.ToString() + "</SIZE>";
                                        // lp_ddc receives the tags, pi the profile ID, DATE_SIZE
                                        // the record above and ct the scan time.
                                        m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "lp_ddc", strTags);
                                        m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "pi", ProfileID.ToString());
                                        m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "DATE_SIZE", DATESIZE);
                                        DateTime CurrentWriteTime = DateTime.Now;
                                        string strCreatedDate = CurrentWriteTime.ToString("MM") + "/" + CurrentWriteTime.ToString("dd") + "/" + CurrentWriteTime.ToString("yyyy") + " " + CurrentWriteTime.ToString("HH") + ":" + CurrentWriteTime.ToString("mm") + ":" + CurrentWriteTime.ToString("ss");
                                        m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "ct", strCreatedDate);

                                        // The streams are written first and the saved times are
                                        // set back afterwards, so this order has to stay.
                                        File.SetLastWriteTime(objFileInfo.FullName, LastWrite);
                                        File.SetLastAccessTime(objFileInfo.FullName, LastAccess);


                                        #endregion

                                        InsertFailedData(objFileInfo, strTags, bIsFirst, ref m_TempFailedDT, ref m_CopyDataTable, ObjDetail);

                                        // Scan time as yyyy_MM_dd_HH_mm_ss followed by the AM/PM
                                        // designator from tt, even though the hour uses the
                                        // 24-hour clock.
                                        string strScanDateTime = CurrentWriteTime.ToString("yyyy") + "_" + CurrentWriteTime.ToString("MM") + "_" + CurrentWriteTime.ToString("dd") + "_" + CurrentWriteTime.ToString("HH") + "_" + CurrentWriteTime.ToString("mm") + "_" + CurrentWriteTime.ToString("ss") + "_" + CurrentWriteTime.ToString("tt");

                                        // The reported last access is the later of the saved
                                        // access time and the file's current last-write time, so a
                                        // file that was accessed before it was last written
                                        // reports the write time.
                                        var dtLastAccessTime = LastAccess;
                                        DateTime dtLastWriteTime = File.GetLastWriteTime(objFileInfo.FullName);
                                        if (DateTime.Compare(dtLastAccessTime, dtLastWriteTime) < 0)
                                            dtLastAccessTime = dtLastWriteTime;
                                        string FileLastAcess = string.Empty;

                                        FileLastAcess = dtLastAccessTime.ToString("yyyy") + "_" + dtLastAccessTime.ToString("MM") + "_" + dtLastAccessTime.ToString("dd") + "_" + dtLastAccessTime.ToString("HH") + "_" + dtLastAccessTime.ToString("mm") + "_" + dtLastAccessTime.ToString("ss") + "_" + dtLastAccessTime.ToString("tt");

                                        // Each "<ps>" in the tags is replaced by a row opening
                                        // that carries the mapped path, scan time, last access,
                                        // server and profile ID, so the tag content follows the
                                        // file's details. One line is appended for each tagged
                                        // file.
                                        string strUpdateFileRow = "<ps><fp>" + strFileLogicalPath + "</fp><lmdt>" + strScanDateTime + "</lmdt><lat>" + FileLastAcess + "</lat><srv>" + FileServer + "</srv><pr>" + ProfileID + "</pr>";
                                        strInterimFileContent = strInterimFileContent + strTags.Replace("<ps>", strUpdateFileRow) + Environment.NewLine;

                                    }

                                    // Batches are committed while Locker_Tags is held, so other
                                    // workers wait during the write. With OCR enabled a batch is
                                    // committed when the count passes 10, at the 11th file;
                                    // otherwise when it passes 100, at the 101st.
                                    // DeleteInsensitiveFile runs after each commit.
                                    if (m_bOCREnable == true)
                                    {
                                        if (iLocalFileCount != 0 && iLocalFileCount > 10)
                                        {
                                            WriteErrorLog("Insert Data in Waiting List (GetSensitiveFolder) : ", "", m_LogFolderpath, false, false);

                                            iLocalFileCount = 0;
                                            SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);
                                            strInterimFileContent = string.Empty;
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                            DeleteInsensitiveFile();

                                        }
                                    }
                                    else
                                    {
                                        if (iLocalFileCount != 0 && iLocalFileCount > 100)
                                        {
                                            WriteErrorLog("Insert Data in Waiting List (GetSensitiveFolder 001) : ", "", m_LogFolderpath, false, false);
                                            iLocalFileCount = 0;
                                            SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);
                                            strInterimFileContent = string.Empty;
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                            DeleteInsensitiveFile();

                                        }
                                    }
                                }
                            }

                            else if (ObjDetail.strErrorMessage.Contains("No IFilter defined for") == false)
                            {
                                if (bIsFirst)
                                {
                                    lock (Locker_FailedFilesCount)
                                    {
                                        if (!FailedFiles.Contains(objFileInfo))
                                        {
                                            FailedFiles.Add(objFileInfo);
                                        }
                                    }
                                }
                                else
                                {
                                    lock (Locker_FailedFilesCount)
                                    {
                                        string strFilePath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                                        // The server is taken from the third part of the path:
                                        // "\\srv\data\a.txt" splits to ["", "", "srv", ...], which
                                        // gives "srv". The assignment also changes the shared
                                        // FileServer for rows written later.
                                        if (strFilePath.Split('\\').Count() > 2)
                                        {
                                            FileServer = strFilePath.Split('\\')[2];
                                        }
                                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, ObjDetail.strErrorMessage, System.DateTime.Now, "", FileServer, ProfileID);
                                    }
                                }
                            }
                            else
                            {
                                ObjDetail = null;
                            }



                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception raised by calling Stop after Break is ignored; every other
                        // failure is recorded by pass, in the same way as a failed extraction
                        // above.
                        if (!ex.Message.Contains("Stop was called after Break was called"))
                        {
                            if (bIsFirst)
                            {
                                lock (Locker_FailedFilesCount)
                                {
                                    if (!FailedFiles.Contains(objFileInfo))
                                    {
                                        FailedFiles.Add(objFileInfo);
                                    }
                                }
                            }
                            else
                            {
                                lock (Locker_FailedFilesCount)
                                {
                                    string strFilePath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                                    if (strFilePath.Split('\\').Count() > 2)
                                    {
                                        FileServer = strFilePath.Split('\\')[2];
                                    }
                                    // For .rdc output, failures become RC rows. The path is mapped
                                    // to the host's local path as in the success branch, except
                                    // for "wincluster" components, which keep the full file name.
                                    // Access-denied failures get a fixed message and others carry
                                    // the exception text; other output kinds get DS rows.
                                    if (m_Extension == ".rdc")
                                    {
                                        string strFileLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                                        IEnumerable<FSAShareInfo> DomainLevelSharedIFsaShareinfo = m_IFSAShareInfo.Where(share => strFileLogicalPath.ToLower().StartsWith(share.SharePath.ToLower()));
                                        try
                                        {
                                            string strSharePath = DomainLevelSharedIFsaShareinfo.First().SharePath;
                                            string strLogicalPath = DomainLevelSharedIFsaShareinfo.First().LogicalPath;
                                            int index = strFileLogicalPath.IndexOf(strSharePath, StringComparison.OrdinalIgnoreCase);
                                            strFileLogicalPath = strFileLogicalPath.Remove(index, strSharePath.Length);
                                            strFileLogicalPath = strFileLogicalPath.Insert(index, strLogicalPath);
                                        }
                                        catch
                                        {

                                        }
                                        if (ex.Message.Contains("Access to the path "))
                                        {
                                            if (m_ComponentType == "wincluster")
                                                InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", System.DateTime.Now, "", FileServer, ProfileID);
                                            else
                                                InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strFileLogicalPath, "Could not reclassify file. Access to the path is denied.", System.DateTime.Now, "", FileServer, ProfileID);
                                        }
                                        else
                                        {
                                            if (m_ComponentType == "wincluster")
                                                InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. " + ex.Message, System.DateTime.Now, "", FileServer, ProfileID);
                                            else
                                                InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strFileLogicalPath, "Could not reclassify file. " + ex.Message, System.DateTime.Now, "", FileServer, ProfileID);
                                        }
                                    }
                                    else if (ex.Message.Contains("Access to the path"))
                                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Access to the path is denied.", System.DateTime.Now, "", FileServer, ProfileID);
                                    else
                                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, ex.Message, System.DateTime.Now, "", FileServer, ProfileID);
                                }

                            }
                        }
                    }
                }
                );

                // The last partial batch is committed after all workers have finished, so no lock
                // is needed here.
                if (!string.IsNullOrEmpty(strInterimFileContent))
                {
                    SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);
                    strInterimFileContent = string.Empty;
                    GC.Collect();
                }

                DeleteInsensitiveFile();
            }
            catch (Exception ex)
            {
                // Same handling as in GetSensitive: one DS row against the folder of the last
                // file.
                if (ex.Message.StartsWith("One or more errors occurred"))
                {
                    lock (Locker_FailedFilesCount)
                    {
                        {
                            InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, Files.Last().DirectoryName, ex.Message, System.DateTime.Now, "", FileServer, ProfileID);
                        }
                    }
                }
                WriteErrorLog("Get GetSensitive Function : ", ex.Message, m_LogFolderpath, false, false);
            }
        }

        #endregion





        #region OCR Code
        /// <summary>
        /// Runs OCR on each image stream with up to five threads and joins the results. Text is
        /// appended in the order the threads finish, not in list order, and each piece is preceded
        /// by a newline, so a non-empty result starts with a newline.
        /// </summary>
        private string ProcessImageFiles(List<Stream> ObjImageCollection)
        {
            string strAllImageText = "";
            System.Text.StringBuilder sbAllImageText = new System.Text.StringBuilder();
            try
            {
                WriteErrorLog("Total Image Count " + ObjImageCollection.Count().ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("Start ->  All Image Content Reading Start With 5 Thread ", "", m_LogFolderpath, false, false);
                Parallel.ForEach(ObjImageCollection, new ParallelOptions { MaxDegreeOfParallelism = 5 }, (objFileStream, state) =>
                {
                    string strImageText = ObjOCR.OCRTesseract(objFileStream);
                    // StringBuilder is not safe for concurrent appends, so the builder itself
                    // serves as the lock.
                    lock (sbAllImageText)
                    {
                        sbAllImageText.Append(Environment.NewLine + strImageText);
                    }
                }
                );

                strAllImageText = sbAllImageText.ToString();
                WriteErrorLog("End -> All Image Content Reading Start With 5 Thread ", "", m_LogFolderpath, false, false);
                // After more than 100 images the method pauses one second before calling Dispose
                // on this object.
                if (ObjImageCollection.Count()>100)
                {
                Thread.Sleep(1000);
                }
                Dispose();
            }
            catch (Exception ex)
            {
                // If any OCR call fails, the loop throws once the running workers have finished,
                // and the text gathered so far is returned.
                strAllImageText = sbAllImageText.ToString();
            }
            return strAllImageText;

        }
        #endregion
        /// <summary>
        /// Loads every file in ImageFolderPath as a Bitmap, re-encodes it as BMP into a
        /// MemoryStream and returns the streams in the order the threads finish. The source files
        /// are deleted afterwards.
        /// </summary>
        private List<Stream> ReadImageFiles(string ImageFolderPath)
        {

            List<Stream> ObjImgStreamColl = new List<Stream>();
            List<string> files = new List<string>();
            try
            {

                files = Directory.EnumerateFiles(ImageFolderPath).ToList();
                WriteErrorLog("Total Image Count " + files.Count().ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("Start ->  All Image Content Reading Start With 5 Thread ", "", m_LogFolderpath, false, false);
                Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = 5 }, (strImageFile, state) =>
                 {
                        // Each Bitmap is disposed right after saving, which releases its hold on
                        // the source file before the deletes below. An image that cannot be
                        // loaded is logged and the others still go on.
                        try
                        {
                            using (Bitmap bitmap = new Bitmap(strImageFile))
                            {
                                Stream buffer = new MemoryStream();
                                bitmap.Save(buffer, System.Drawing.Imaging.ImageFormat.Bmp);
                                // List<T> is not safe for concurrent Add, so the list itself is
                                // locked.
                                lock (ObjImgStreamColl)
                                {
                                    ObjImgStreamColl.Add(buffer);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog("ReadImageFiles : " + strImageFile + " : " + ex.Message, "", m_LogFolderpath, false, false);
                        }
                 }
                );
                WriteErrorLog("End -> All Image Content Reading Start With 5 Thread ", "", m_LogFolderpath, false, false);
                // After a one-second pause every enumerated file is deleted, including those that
                // failed to load. If a delete throws, the remaining files stay in place and the
                // streams gathered so far are returned.
                Thread.Sleep(1000);
                for (int iCount = 0; iCount < files.Count(); iCount++)
                {
                    File.Delete(files[iCount]);
                }
                Dispose();
            }
            catch (Exception ex)
            {
            }
            return ObjImgStreamColl;

        }

        /// <summary>
        /// Maps a long-form UNC path to the local path on the host, caching each share's root by
        /// share name. Example: "\\?\UNC\srv\data\a\b", with data shared as "D:\Data", gives
        /// "D:\Data\a\b". On any exception, or when the server has no such share, the input comes
        /// back as given.
        /// </summary>
        private static string TranslateUncToLogicalPath(string uncPath, string userName, string password)
        {
            try
            {
                // Every "\\" pair is removed, so "\\?\UNC\srv\data\a" becomes
                // "?\UNC\srv\data\a" and splits to [?, UNC, srv, data, a]. That puts the server at
                // index 2 and the share at index 3. uncPath itself stays as given.
                string[] UNCValues = uncPath.Replace("\\\\", "").Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // Fewer than four parts leaves no server and share to look up.
                if (UNCValues.Length < 4)
                    return uncPath;

                string StrLogicalPath;
                // The cache is keyed by server and share, as two servers may expose a share with
                // the same name.
                string strShareKey = UNCValues[2] + "\\" + UNCValues[3];
                if (UNCToLogicalPath.ContainsKey(strShareKey))
                {
                    // Cache hit: the cached root gets exactly one trailing backslash before the
                    // rest is appended. Example: root "D:\Data" and [?, UNC, srv, data, a, b] give
                    // "D:\Data\a\b"; with nothing after the share the result is "D:\Data\", with
                    // the backslash.
                    StrLogicalPath = UNCToLogicalPath[strShareKey].TrimEnd('\\') + @"\";
                    for (int i = 4; i < UNCValues.Length; i++)
                    {
                        if (!StrLogicalPath.EndsWith("\\"))
                        {
                            StrLogicalPath = StrLogicalPath + "\\" + UNCValues[i];
                        }
                        else
                        {
                            StrLogicalPath = StrLogicalPath + UNCValues[i];
                        }
                    }
                    return StrLogicalPath;
                }

                // The first attempt connects with the process's own identity and no credentials.
                var ObjMgmtScope = new ManagementScope(@"\\" + UNCValues[2] + @"\root\cimv2");

                // A verbatim string holding four backslashes, the server, two backslashes and the
                // share, which WQL reads as "\\srv\data". The query therefore also matches a share
                // whose Name is the full server-and-share form.
                string strUNCShareName = @"\\\\" + UNCValues[2] + @"\\" + UNCValues[3].Replace("'", @"\'");

                SelectQuery query = new SelectQuery(@"Select * From Win32_Share Where Name = '" + UNCValues[3].Replace("'", @"\'") + "' or Name = '" + strUNCShareName + "'");
                ManagementObjectSearcher ObjShareSearcher = new ManagementObjectSearcher(ObjMgmtScope, query);
                ManagementObjectCollection ObjMgmtObjectCollection = null;
                try
                {
                    // A failed Get is caught here so that the credential retry below can still
                    // run.
                    ObjMgmtObjectCollection = ObjShareSearcher.Get();
                }
                catch
                {

                }
                if (ObjMgmtObjectCollection == null || ObjMgmtObjectCollection.Count <= 0)
                {
                    // The first searcher and its result are released before the retry replaces
                    // them.
                    ObjShareSearcher.Dispose();
                    if (ObjMgmtObjectCollection != null)
                    {
                        ObjMgmtObjectCollection.Dispose();
                    }
                    // The retry uses impersonation and the supplied user; the password arrives
                    // encrypted and is decrypted before use. An exception from this Get goes to
                    // the outer catch, which returns the input.
                    ObjMgmtScope = new ManagementScope(@"\\" + UNCValues[2] + @"\root\cimv2");
                    var cononnectSecure = new ConnectionOptions();
                    cononnectSecure.Impersonation = ImpersonationLevel.Impersonate;
                    cononnectSecure.Username = userName;
                    cononnectSecure.Password = SysazoEncryption.DecryptString(password);
                    ObjMgmtScope.Options = cononnectSecure;

                    query = new SelectQuery(@"Select * From Win32_Share Where Name = '" + UNCValues[3].Replace("'", @"\'") + "' or Name = '" + strUNCShareName + "'");
                    ObjShareSearcher = new ManagementObjectSearcher(ObjMgmtScope, query);
                    ObjMgmtObjectCollection = ObjShareSearcher.Get();
                }
                string strPath = string.Empty;
                string strShareRoot = string.Empty;

                // If several shares match, the last one wins; each ManagementObject is disposed
                // after its path is read.
                foreach (ManagementObject Share in ObjMgmtObjectCollection)
                {
                    strPath = Share["path"].ToString();
                    strShareRoot = Share["path"].ToString();
                    Share.Dispose();
                }
                ObjShareSearcher.Dispose();
                ObjMgmtObjectCollection.Dispose();
                // With no such share there is no local path: the input is returned and nothing
                // is cached.
                if (string.IsNullOrEmpty(strShareRoot))
                    return uncPath;

                // Segments after the share are appended as in the cache-hit branch. The cache
                // keeps only the share root, never the extended path.
                if (UNCValues.Length > 4)
                {
                    for (int i = 4; i < UNCValues.Length; i++)
                    {
                        if (!strPath.EndsWith("\\"))
                        {
                            strPath = strPath + "\\" + UNCValues[i];
                        }
                        else
                        {
                            strPath = strPath + UNCValues[i];
                        }
                    }
                }
                // Add throws if the key already exists. That throw lands in the catch and returns
                // the input instead of the resolved path.
                UNCToLogicalPath.Add(strShareKey, strShareRoot);
                return strPath;
            }
            catch (Exception)
            {
                return uncPath;
            }
        }

    }
}
