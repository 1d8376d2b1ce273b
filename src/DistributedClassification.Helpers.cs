/*
 * Helpers for the distributed classification run. ReadDBInfo parses the profile's central-database
 * settings into m_DBInfo, which matches what MakeSQLConnection takes to open m_SqlConnection. The
 * existence checks and both delete methods then run on that shared connection. SQLiteToMainDB
 * loops on a background thread, moving queued rows from the local SQLite store to the main
 * database until StopDistributedClassification clears m_bIsThreadRunning. GetRemovableTag fills
 * m_RemovableRecord, which DeletePartialInsensitiveFile drains under Locker_Tags. Most methods
 * catch their own exceptions and report failure through a false, empty or default result, or a log
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using DataAccessLayer;
using XMLManager;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using Renci.SshNet;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.Security.AccessControl;
using System.IO.Compression;
using System.Management;
using Microsoft.Win32;
using System.Net;
using System.Reflection;


namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Parses the profile's connection setting into a new m_DBInfo and returns true only if
        /// every step succeeded; any exception is logged and gives false.
        /// </summary>
        private bool ReadDBInfo(Profile objProfile)
        {
            bool blnResult = false;

            try
            {
                // A copy of the module folder path; when the running executable's file name
                // matches the one tested below, the DDCModule subfolder is appended once, because
                // the EndsWith check keeps it from being added twice.
                string DLLFolderPath = m_DllFolderPath;

                if (Assembly.GetExecutingAssembly().Location.EndsWith("SysazoDDCExt.exe"))
                {
                    if (!(DLLFolderPath.EndsWith(@"\DDCModule")))
                    {
                        DLLFolderPath = DLLFolderPath + @"\DDCModule";
                    }
                }

                // The setting holds five tagged values in a fixed order: server, database, user,
                // password, integrated flag. Splitting on "</" ends each piece with a value, and
                // the text after the last ">" is that value. For example, "<S>srv</S><D>db</D>"
                // splits to "<S>srv", "S><D>db" and "S>", giving "srv" and then "db".
                string[] arrConnectionParts = Regex.Split(objProfile.DBConnectionString.ToString(), @"</");

                // Fewer than five pieces throws IndexOutOfRangeException here, which is caught and
                // turns into a false result.
                string strDatabaseServer = Regex.Split(arrConnectionParts[0], ">").LastOrDefault();
                string strDatabaseName = Regex.Split(arrConnectionParts[1], ">").LastOrDefault();
                string strUserName = Regex.Split(arrConnectionParts[2], ">").LastOrDefault();
                string strPassword = Regex.Split(arrConnectionParts[3], ">").LastOrDefault();
                string strIntegrated = Regex.Split(arrConnectionParts[4], ">").LastOrDefault();



                // m_DBInfo is replaced before the flag below is parsed, so a flag that is not a
                // number leaves a partly filled object behind and returns false.
                m_DBInfo = new DatabaseInfo();

                m_DBInfo.ServerName = strDatabaseServer;
                m_DBInfo.WindowsAuthentication = true;

                // Only a flag of exactly 0 switches to SQL authentication; any other integer keeps
                // Windows authentication, and then the user name and password are never read or
                // decrypted.
                if (int.Parse(strIntegrated) == 0)
                {
                    m_DBInfo.WindowsAuthentication = false;
                    m_DBInfo.UserName = strUserName;
                    // The stored password is kept encrypted in the profile and is decrypted only
                    // for SQL authentication.
                    m_DBInfo.Password = SysazoEncryption.DecryptString(strPassword);
                }


                m_DBInfo.DatabaseName = strDatabaseName;

                blnResult = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error ReadDBInfo : " + ex.Message, "", m_LogFolderpath, false, false);
            }
            return blnResult;
        }

        /// <summary>
        /// Builds a connection string from the given database info, stores a new connection in
        /// m_SqlConnection and opens it. The method returns true only after Open succeeds.
        /// </summary>
        private bool MakeSQLConnection(DatabaseInfo ObjDatabaseInfo)
        {
            bool blnResult = false;

            try
            {

                SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();

                connectionStringBuilder.InitialCatalog = ObjDatabaseInfo.DatabaseName;
                connectionStringBuilder.DataSource = ObjDatabaseInfo.ServerName;
                // Connection timeout in seconds.
                connectionStringBuilder.ConnectTimeout = 120;
                WriteErrorLog("Central Database IP : " + ObjDatabaseInfo.ServerName, "", m_LogFolderpath, false, false);
                WriteErrorLog("Central Database Name  : " + ObjDatabaseInfo.DatabaseName, "", m_LogFolderpath, false, false);
                // The protocols are ORed into a process-wide setting, so they stay added for every
                // later ServicePointManager-based request in the process, not only this
                // connection.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3
                                       | SecurityProtocolType.Tls
                                       | SecurityProtocolType.Tls11
                                       | SecurityProtocolType.Tls12;
                if (ObjDatabaseInfo.WindowsAuthentication)
                {
                    connectionStringBuilder.IntegratedSecurity = true;
                }
                else
                {
                    connectionStringBuilder.UserID = ObjDatabaseInfo.UserName;
                    connectionStringBuilder.Password = ObjDatabaseInfo.Password;
                }
                string ConnectionString = connectionStringBuilder.ConnectionString;

                // The builder writes integrated security as "Integrated Security=True". This swaps
                // in the equivalent SSPI keyword, and that text appears only on the Windows
                // authentication path.
                if (ObjDatabaseInfo.WindowsAuthentication)
                {
                    ConnectionString = ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }


                // m_SqlConnection is replaced before Open is tried, so after a failed open it
                // holds an unopened connection and not the earlier one.
                m_SqlConnection = new SqlConnection(ConnectionString);
                // Any failure here is logged and returns false.
                m_SqlConnection.Open();
                blnResult = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("MakeSQLConnection : " + ex.Message, "", m_LogFolderpath, false, false);
            }


            return blnResult;
        }

        /// <summary>
        /// Treats the error table as present whenever a count query on it runs without error. A
        /// missing table, a closed or null connection, or any other exception all return false.
        /// </summary>
        private bool CheckErrorTableExistance()
        {
            bool blnResult = false;
            string strQuery = "SELECT COUNT(*) FROM tblErrorInfo";
            try
            {
                using (SqlCommand objSqlCommand = new SqlCommand(strQuery, m_SqlConnection))
                {
                    objSqlCommand.ExecuteScalar();
                    blnResult = true;
                }
            }
            catch
            {
                blnResult = false;
            }

            return blnResult;
        }

        /// <summary>
        /// Checks the system catalog for a table with the given name on m_SqlConnection; a null
        /// name is sent as DBNull, which matches no row.
        /// </summary>
        private bool CheckErrorTableExistance(string TableName)
        {
            bool blnResult = false;
            string strQuery = "SELECT * FROM sys.tables WHERE name = @TableName";
            try
            {
                using (SqlCommand objSqlCommand = new SqlCommand(strQuery, m_SqlConnection))
                {
                    objSqlCommand.Parameters.AddWithValue("@TableName", (object)TableName ?? DBNull.Value);
                    // The query succeeds whether or not a row matches, so the table exists only
                    // when a row comes back.
                    blnResult = objSqlCommand.ExecuteScalar() != null;
                }
            }
            catch
            {
                blnResult = false;
            }

            return blnResult;
        }


        /// <summary>
        /// Asks SQL Server for the declared length of the column on the given table and returns
        /// true only when a length comes back.
        /// </summary>
        private bool CheckErrorColumnExistance(string TableName, string ColumnName)
        {
            bool blnResult = false;
            string strQuery = "SELECT COL_LENGTH(@TableName, @ColumnName)";
            try
            {
                using (SqlCommand objSqlCommand = new SqlCommand(strQuery, m_SqlConnection))
                {
                    // COL_LENGTH returns NULL rather than throwing for an unknown table or column,
                    // so the column exists only when a length comes back.
                    objSqlCommand.Parameters.AddWithValue("@TableName", (object)TableName ?? DBNull.Value);
                    objSqlCommand.Parameters.AddWithValue("@ColumnName", (object)ColumnName ?? DBNull.Value);
                    object objLength = objSqlCommand.ExecuteScalar();

                    // ExecuteScalar gives DBNull.Value for a SQL NULL result and null when no row
                    // comes back, so both are checked before reporting that the column exists.
                    blnResult = objLength != null && objLength != DBNull.Value;
                }
            }
            catch
            {
                blnResult = false;
            }

            return blnResult;
        }


        /// <summary>
        /// Thread body that flushes the local SQLite queue into the main database about every 30
        /// seconds until m_bIsThreadRunning is cleared.
        /// </summary>
        private void SQLiteToMainDB()
        {
            try
            {
                // The flag is tested before the sleep, so after StopDistributedClassification a
                // pass that is already sleeping still runs one more insert and commit before the
                // loop ends.
                while (m_bIsThreadRunning)
                {
                    Thread.Sleep(30 * 1000);
                    // Both arguments are fixed on every pass.
                    InsertDataSQLiteToMainDB(0, 1000);
                    // The commit makes the rows just moved final in the local store. A new
                    // transaction is begun straight away so the next writes again go into an open
                    // transaction.
                    ObjSQLiteHelper.CommitTransaction();
                    ObjSQLiteHelper.BeginTransaction();
                }
            }
            catch (Exception ex)
            {
                // Aborting the thread raises ThreadAbortException, whose message contains this
                // text. That normal shutdown is kept out of the log, while any other exception is
                // logged; either way the loop ends, and with it all further transfers on this
                // thread.
                if (!ex.Message.Contains("Thread was being aborted"))
                {
                    WriteErrorLog("SQLiteToMainDB : " + ex.Message, "", m_LogFolderpath, false, false);
                }
            }
        }

        /// <summary>
        /// For a run that fails after its setup: stops the transfer thread and closes the queue and
        /// the central connection. Every complete write to the queue is committed at once, so
        /// closing it rolls back at most a batch whose write failed part way.
        /// </summary>
        private void CloseAfterFailedRun(Thread tSQLiteToMainDB)
        {
            if (tSQLiteToMainDB != null && tSQLiteToMainDB.IsAlive)
            {
                // Abort is only requested on a live thread; a thread that has already finished, or
                // was never created, is skipped.
                tSQLiteToMainDB.Abort();
            }
            // The thread is stopped before the queue and central connections are closed.
            ObjSQLiteHelper.CloseConnection();
            if (m_SqlConnection != null)
            {
                m_SqlConnection.Close();
            }
        }


        /// <summary>
        /// Compares the file's current tag, read from a named alternate data stream, with the
        /// previously stored classification text to decide what changed.
        /// </summary>
        public EClassificationStatus GetClassificationStatus(string OldClassificationData, FileInfo ObjFileInfo, string[] RegexType)
        {
            try
            {
                string strTag = PInvokeWin32Api.ReadAlternateStream(ObjFileInfo.FullName, "SYSAZO_FSRM");

                // A stored tag with no current tag means Declassify, and a current tag with no
                // stored one means Classify. Every other pair gives Reclassify, including both
                // being empty.
                if (strTag == "" && OldClassificationData != "")
                {
                    return EClassificationStatus.Declassify;
                }
                else if (OldClassificationData == "" && strTag != "")
                {
                    return EClassificationStatus.Classify;
                }
                else
                {
                    return EClassificationStatus.Reclassify;
                }

            }
            catch
            {
            }
            // Reached only when an exception is thrown, for example when the stream read fails or
            // FileInfo is null.
            return EClassificationStatus.None;
        }

        /// <summary>
        /// Only clears the flag polled by SQLiteToMainDB and logs the request; it does not wait for
        /// the thread to end.
        /// </summary>
        public void StopDistributedClassification()
        {
            try
            {
                m_bIsThreadRunning = false;
                WriteErrorLog("StopDistributedClassification : ", "", m_LogFolderpath, false, false);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Writes the profile's settings to the log between two marker lines. Any null property
        /// throws, and the exception is swallowed, so the log then stops part way through the
        /// profile.
        /// </summary>
        public void WriteParameters(Profile ObjProfile)
        {
            try
            {
                WriteErrorLog("******************************************************************************** : " + ObjProfile.AgentHost.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("AgentHost : " + ObjProfile.AgentHost.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("Checksum : " + ObjProfile.Checksum.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("ClassifyNow : " + ObjProfile.ClassifyNow.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("Dataset Start : ", "", m_LogFolderpath, false, false);
                // One server and folder pair is logged for each share folder in the dataset.
                for (int i = 0; i < ObjProfile.Dataset.Sharefolders.Count(); i++)
                {
                    WriteErrorLog("Server : " + ObjProfile.Dataset.Sharefolders[i].Server, "", m_LogFolderpath, false, false);
                    WriteErrorLog("FolderPath : " + ObjProfile.Dataset.Sharefolders[i].FolderPath, "", m_LogFolderpath, false, false);
                }
                WriteErrorLog("Dataset End : ", "", m_LogFolderpath, false, false);
                WriteErrorLog("Description : " + ObjProfile.Description.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("DistributedClassifier : " + ObjProfile.DistributedClassifier.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("LastScanEndTime : " + ObjProfile.LastScanEndTime.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("LastScanError : " + ObjProfile.LastScanError.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("LastScanStartTime : " + ObjProfile.LastScanStartTime.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("LastScanStatus : " + ObjProfile.LastScanStatus.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("Name : " + ObjProfile.Name.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("ProfileChecksum : " + ObjProfile.ProfileChecksum.ToString(), "", m_LogFolderpath, false, false);
                WriteErrorLog("Templates : " + ObjProfile.Templates.ToString(), "", m_LogFolderpath, false, false);
                // Walks templates, then tags, then patterns, and labels each pattern's search text
                // by its Type. Any type other than the two named ones is logged as a plain string.
                for (int i = 0; i < ObjProfile.Templates.TemplateList.Count(); i++)
                {
                    for (int j = 0; j < ObjProfile.Templates.TemplateList[i].Tags.TagList.Count(); j++)
                    {
                        for (int k = 0; k < ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList.Count(); k++)
                        {
                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Regular Expression")
                            {
                                
                                WriteErrorLog("Regex : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", m_LogFolderpath, false, false);
    
                            }
                            else if(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Case Sensitive String")
                            {
                               
                                WriteErrorLog("CaseString : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", m_LogFolderpath, false, false);
                            }
                            else
                            {
                                WriteErrorLog("String : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", m_LogFolderpath, false, false);
                            }
                        }
                    }
                }
                WriteErrorLog("******************************************************************************** : " + ObjProfile.AgentHost.ToString(), "", m_LogFolderpath, false, false);
                // Four blank lines separate this profile's block from whatever is logged next.
                WriteErrorLog(Environment.NewLine, "", m_LogFolderpath, false, false);
                WriteErrorLog(Environment.NewLine, "", m_LogFolderpath, false, false);
                WriteErrorLog(Environment.NewLine, "", m_LogFolderpath, false, false);
                WriteErrorLog(Environment.NewLine, "", m_LogFolderpath, false, false);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Maps a Windows system error code from a network or disk operation to a readable message.
        /// Any code not listed gets the generic folder-scan message; for example, 5 gives "One or
        /// more folders failed to scan."
        /// </summary>
        private string WindowsErrorCode(int ErrorCode)
        {
            string strReturnVal = "";
            try
            {
                switch (ErrorCode)
                {
                    case 53:
                        strReturnVal = "The network path was not found.";
                        break;
                    case 54:
                        strReturnVal = "The network is busy.";
                        break;
                    case 64:
                        strReturnVal = "The specified network name is no longer available.";
                        break;
                    case 65:
                        strReturnVal = "Network access is denied.";
                        break;
                    case 66:
                        strReturnVal = "The network resource type is not correct.";
                        break;
                    case 67:
                        strReturnVal = "The network name cannot be found.";
                        break;
                    case 71:
                        strReturnVal = "No more connections can be made to this remote computer at this time because there are already as many connections as the computer can accept.";
                        break;
                    case 85:
                        strReturnVal = "The local device name is already in use.";
                        break;
                    case 86:
                        strReturnVal = "The specified network password is not correct.";
                        break;
                    case 87:
                        strReturnVal = "The parameter is incorrect.";
                        break;
                    case 112:
                        strReturnVal = "There is not enough space on the disk.";
                        break;
                    default:
                        strReturnVal = "One or more folders failed to scan.";
                        break;

                }
            }
            catch (Exception)
            {
            }
            return strReturnVal;
        }

        /// <summary>
        /// Deletes from RiskAnalysis every row whose path is queued in m_DeleteRecord, in a single
        /// statement, while holding Locker_Tags.
        /// </summary>
        public void DeleteInsensitiveFile()
        {
            try
            {
                lock (Locker_Tags)
                {
                    // Nothing is sent while the main SQL work is flagged as not running, so queued
                    // paths simply wait for a later call.
                    if (m_DeleteRecord.Count() > 0 && m_bIsMainSQLRunning)
                    {
                        string strFilePaths = "";
                        for (int j = 0; j < m_DeleteRecord.Count(); j++)
                        {
                            // Each path becomes a quoted literal, with embedded single quotes
                            // doubled and null treated as empty. For example, a and b'c build
                            // ",'a','b''c'", and the trim below removes the leading comma.
                            strFilePaths = strFilePaths + ",'" + (m_DeleteRecord[j] ?? "").Replace("'", "''") + "'";
                        }

                        strFilePaths = strFilePaths.Trim(',');


                        using (SqlCommand objSqlCommand = new SqlCommand("delete from RiskAnalysis where FilePath in (" + strFilePaths + ")", m_SqlConnection))
                        {
                            // The connection is reopened if it is not open, so this call can run
                            // after the connection has been closed.
                            if (m_SqlConnection.State != ConnectionState.Open)
                            {
                                m_SqlConnection.Open();
                            }
                            objSqlCommand.ExecuteNonQuery();
                        }
                        // The queue is reset only after the delete succeeds; if the command
                        // throws, the paths stay queued for the next call.
                        m_DeleteRecord = new List<string>();
                    }
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Deletes from RiskAnalysis the rows for each file and tag pair queued by GetRemovableTag,
        /// in one statement, while holding Locker_Tags.
        /// </summary>
        public void DeletePartialInsensitiveFile()
        {
            try
            {
                lock (Locker_Tags)
                {
                    if (m_RemovableRecord.Count() > 0 && m_bIsMainSQLRunning)
                    {
                        string strCondition = "";
                        for (int j = 0; j < m_RemovableRecord.Count(); j++)
                        {
                            // Each pair adds " OR (FilePath = N'…' and ClassificationType = N'…')
                            // " with its single quotes doubled. The N prefix makes the literals
                            // Unicode, so non-ASCII paths and tags compare correctly.
                            strCondition = strCondition + " OR (FilePath = N'" + m_RemovableRecord[j].FilePath.Replace("'", "''") + "' and ClassificationType = N'" + m_RemovableRecord[j].Tag.Replace("'", "''") + "') ";
                        }

                        // Trim removes the characters space, O and R from both ends, not the word.
                        // The leading " OR " goes, and at the end only the trailing space goes,
                        // because ")" stops the trim. For example, one pair gives "((FilePath =
                        // N'x' and ClassificationType = N'T'))".
                        strCondition = "(" + strCondition.Trim(" OR".ToArray()) + ")";

                        using (SqlCommand objSqlCommand = new SqlCommand("delete from RiskAnalysis where "+ strCondition, m_SqlConnection))
                        {
                            if (m_SqlConnection.State != ConnectionState.Open)
                            {
                                m_SqlConnection.Open();
                            }
                            objSqlCommand.ExecuteNonQuery();
                        }
                        // As with DeleteInsensitiveFile, the queue is cleared only after the
                        // delete succeeds. A null path or tag throws while the condition is built,
                        // so the queue stays as it is.
                        m_RemovableRecord = new List<DeClassifyFiles>();
                    }
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Queues in m_RemovableRecord every tag of the old tag list that is missing from the new
        /// one, each paired with the file path.
        /// </summary>
        public void GetRemovableTag(string FilePath, string OldTag, string NewTag)
        {
            List<DeClassifyFiles> lstDeclassifyFiles = new List<DeClassifyFiles>();
            try
            {
            List<DeClassifyFiles> pOldTagDeClassifyFiles = new List<DeClassifyFiles>();

            // Tags are written as "<n>tag</n>" one after another. Element 0 is whatever comes
            // before the first "<n>", so the loop starts at 1, and each tag is the text before its
            // "</n>".
            string[] OldTags = Regex.Split(OldTag, "<n>");
            for (int j = 1; j < OldTags.Count(); j++)
            {
                DeClassifyFiles objdeclass = new DeClassifyFiles();
                objdeclass.FilePath = FilePath;
                objdeclass.Tag = Regex.Split(OldTags[j], "</n>").First();
                pOldTagDeClassifyFiles.Add(objdeclass);
            }


            List<DeClassifyFiles> pNewTagDeClassifyFiles = new List<DeClassifyFiles>();

            string[] NewTags = Regex.Split(NewTag, "<n>");
            for (int j = 1; j < NewTags.Count(); j++)
            {
                DeClassifyFiles objdeclass = new DeClassifyFiles();
                objdeclass.FilePath = FilePath;
                objdeclass.Tag = Regex.Split(NewTags[j], "</n>").First();
                pNewTagDeClassifyFiles.Add(objdeclass);
            }



                // For example, an old list "<n>A</n><n>B</n>" and a new list "<n>B</n>" give the
                // pair (FilePath, A). The comparison is exact and case-sensitive, and a tag listed
                // twice in the old list is queued twice.
                lstDeclassifyFiles = pOldTagDeClassifyFiles.Where(Old => !pNewTagDeClassifyFiles.Any(New => Old.Tag == New.Tag)).ToList();
                // Entries are appended, and the queue is emptied only by
                // DeletePartialInsensitiveFile. A null tag list throws in Regex.Split, and then
                // nothing is added.
                m_RemovableRecord.AddRange(lstDeclassifyFiles);
            }
            catch
            {
               
            }
        }

        /// <summary>
        /// Reads the .NET Framework 4.x Release value from the 32-bit view of the local machine
        /// registry and returns 0 when it cannot be read.
        /// </summary>
        public int Get45or451FromRegistry()
        {
            Int32 releaseKey = 0;
            try
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                // A missing key makes ndpKey null, and the NullReferenceException is caught, so 0
                // is returned. A missing value gives null, which Convert.ToInt32 turns into 0.
                using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    releaseKey = Convert.ToInt32(ndpKey.GetValue("Release"));
                }
            }
            catch
            {
            }

            return releaseKey;
        }


        /// <summary>
        /// Turns a Release value into a version label by testing thresholds from highest to lowest,
        /// so the first match wins.
        /// </summary>
        private string CheckFor45DotVersion(int releaseKey)
        {
            try
            {
                // For example, 394802 fails the first three tests and returns "4.6.2 or later",
                // while 0 falls through to the final message.
                if (releaseKey >= 461808)
                {
                    return "4.7.2 or later";
                }
                if (releaseKey >= 461308)
                {
                    return "4.7.1 or later";
                }
                if (releaseKey >= 460798)
                {
                    return "4.7 or later";
                }
                if (releaseKey >= 394802)
                {
                    return "4.6.2 or later";
                }
                if (releaseKey >= 394254)
                {
                    return "4.6.1 or later";
                }
                if (releaseKey >= 393295)
                {
                    return "4.6 or later";
                }
                if ((releaseKey >= 393273))
                {
                    return "4.6 RC or later";
                }
                if ((releaseKey >= 379893))
                {
                    return "4.5.2 or later";
                }
                if ((releaseKey >= 378675))
                {
                    return "4.5.1 or later";
                }
                if ((releaseKey >= 378389))
                {
                    return "4.5 or later";
                }
            }
            catch
            {
            }
            return "No 4.5 or later version detected";
        }

        /// <summary>
        /// Rebuilds ImageFileExtention from scratch on every call. Entries keep their exact case,
        /// such as both .tiff and .TIFF, so a case-sensitive lookup in this list treats .Tiff as
        /// unlisted.
        /// </summary>
        private void FillImageExtention()
        {
            try
            {
                ImageFileExtention = new List<string>();

                ImageFileExtention.Add(".png");
                ImageFileExtention.Add(".jpg");
                ImageFileExtention.Add(".bmp");
                ImageFileExtention.Add(".tif");
                ImageFileExtention.Add(".gif");
                ImageFileExtention.Add(".ico");
                ImageFileExtention.Add(".tga");
                ImageFileExtention.Add(".pcx");
                ImageFileExtention.Add(".wbmp");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".jp2");
                ImageFileExtention.Add(".jpc");
                ImageFileExtention.Add(".pgx");
                ImageFileExtention.Add(".pnm");
                ImageFileExtention.Add(".ras");
                ImageFileExtention.Add(".mng");
                ImageFileExtention.Add(".ska");
                ImageFileExtention.Add(".raw");
                ImageFileExtention.Add(".psd");
                ImageFileExtention.Add(".TIFF");
                ImageFileExtention.Add(".JPEG");
                ImageFileExtention.Add(".PCX");
                ImageFileExtention.Add(".SKA");
                ImageFileExtention.Add(".emf");
                ImageFileExtention.Add(".webp");
                ImageFileExtention.Add(".HEIF");
                ImageFileExtention.Add(".HEIC");
                ImageFileExtention.Add(".SVG");
                ImageFileExtention.Add(".AI");
                ImageFileExtention.Add(".EPS");
                ImageFileExtention.Add(".jpe");
                ImageFileExtention.Add(".jif");
                ImageFileExtention.Add(".dds");
                ImageFileExtention.Add(".ppm");
                ImageFileExtention.Add(".jfif");
                ImageFileExtention.Add(".jfi");
                ImageFileExtention.Add(".tiff");
                ImageFileExtention.Add(".arw");
                ImageFileExtention.Add(".cr2");
                ImageFileExtention.Add(".nrw");
                ImageFileExtention.Add(".k25");
                ImageFileExtention.Add(".dib");
                ImageFileExtention.Add(".ind");
                ImageFileExtention.Add(".indd");
                ImageFileExtention.Add(".indt");
                ImageFileExtention.Add(".j2k");
                ImageFileExtention.Add(".jpf");
                ImageFileExtention.Add(".jpx");
                ImageFileExtention.Add(".jpm");
                ImageFileExtention.Add(".mj2");
                ImageFileExtention.Add(".svgz");
                ImageFileExtention.Add(".emz");
                ImageFileExtention.Add(".fpix");
                ImageFileExtention.Add(".fpx");
                ImageFileExtention.Add(".pict");
                ImageFileExtention.Add(".pct");
                ImageFileExtention.Add(".pntg");
                ImageFileExtention.Add(".qtif");
                ImageFileExtention.Add(".sgi");
                ImageFileExtention.Add(".tpic");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".wmz");
                ImageFileExtention.Add(".apng");
                ImageFileExtention.Add(".cur");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds OCRFileExtention from scratch on every call, with each extension in lower case
        /// and starting with a dot.
        /// </summary>
        private void FillOCRExtention()
        {
            try
            {
                OCRFileExtention = new List<string>();

                OCRFileExtention.Add(".csv");
                OCRFileExtention.Add(".dot");
                OCRFileExtention.Add(".doc");
                OCRFileExtention.Add(".docx");
                OCRFileExtention.Add(".dotx");
                OCRFileExtention.Add(".dotm");
                OCRFileExtention.Add(".docm");
                OCRFileExtention.Add(".dif");
                OCRFileExtention.Add(".dbf");
                OCRFileExtention.Add(".html");
                OCRFileExtention.Add(".pot");
                OCRFileExtention.Add(".ppa");
                OCRFileExtention.Add(".ppam");
                OCRFileExtention.Add(".pps");
                OCRFileExtention.Add(".ppsm");
                OCRFileExtention.Add(".pptm");
                OCRFileExtention.Add(".potx");
                OCRFileExtention.Add(".pdf");
                OCRFileExtention.Add(".ppt");
                OCRFileExtention.Add(".pptx");
                OCRFileExtention.Add(".mht");
                OCRFileExtention.Add(".mhtml");
                OCRFileExtention.Add(".odg");
                OCRFileExtention.Add(".otg");
                OCRFileExtention.Add(".ott");
                OCRFileExtention.Add(".otp");
                OCRFileExtention.Add(".ots");
                OCRFileExtention.Add(".odt");
                OCRFileExtention.Add(".odp");
                OCRFileExtention.Add(".sxw");
                OCRFileExtention.Add(".stw");
                OCRFileExtention.Add(".uot");
                OCRFileExtention.Add(".sxi");
                OCRFileExtention.Add(".sti");
                OCRFileExtention.Add(".sxc");
                OCRFileExtention.Add(".stc");
                OCRFileExtention.Add(".xlm");
                OCRFileExtention.Add(".xml");
                OCRFileExtention.Add(".xlr");
                OCRFileExtention.Add(".xlsm");
                OCRFileExtention.Add(".xps");
                OCRFileExtention.Add(".xls");
                OCRFileExtention.Add(".xlsx");
                OCRFileExtention.Add(".xlsb");
                OCRFileExtention.Add(".tex");
                OCRFileExtention.Add(".rtf");
                OCRFileExtention.Add(".wks");
                OCRFileExtention.Add(".wps");
                OCRFileExtention.Add(".wpd");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Enumerates the shares on the given host and appends one UnixShareInfo per usable share
        /// to m_UnixShareInfo. The list is not cleared first, so repeated calls accumulate entries.
        /// </summary>
        public void GetClusterSharePath(string strClusterIP)
        {
            try
            {
                List<GetNetShares.SHARE_INFO_2> lstShares = GetNetShares.BuildNetShareEnumList(strClusterIP);

                foreach (GetNetShares.SHARE_INFO_2 item in lstShares)
                {
                    // Share paths that are drive roots (ending ":\"), empty, or ending "/" are
                    // skipped. For the linux component type, names ending "$" are skipped too.
                    if (!(item.Path.EndsWith(@":\")))
                    {
                        if (!(item.Path == ""))
                        {
                            if (!item.Path.EndsWith("/"))
                            {
                                if (!(m_ComponentType == "linux" && item.NetName.EndsWith("$")))
                                {
                                    UnixShareInfo objInfo = new UnixShareInfo();

                                    int idx = item.Path.IndexOf(@":\");
                                    int idx1 = item.Path.IndexOf("/");

                                    string strLogicalPath = item.Path;

                                    // The logical path drops the drive prefix or one leading
                                    // slash. For example, "D:\Data\Share" gives "Data\Share" and
                                    // "/export/home" gives "export/home"; any other path is kept
                                    // as it is.
                                    if (idx > 0)
                                    {
                                        strLogicalPath = item.Path.Substring(idx + 2);
                                    }
                                    else if (idx1 == 0)
                                    {
                                        strLogicalPath = item.Path.Substring(idx1 + 1);
                                    }

                                    objInfo.ShareName = item.NetName;
                                    // The UNC path is built from the host argument and the share
                                    // name, not from the share's local path.
                                    objInfo.SharePath = @"\\" + strClusterIP + @"\" + item.NetName;
                                    objInfo.LogicalPath = strLogicalPath;
                                    m_UnixShareInfo.Add(objInfo);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs on with new credentials for outbound network access, impersonates the resulting
        /// identity, and checks the connection to ServerIP. It returns false only when the
        /// connection check reports an error code that is not listed.
        /// </summary>
        public bool MakeTempConnection(string ServerIP, string DomainNameWithUserName, string Password)
        {
            bool blnResult = true;
            try
            {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                IntPtr token = IntPtr.Zero;
                Connection ObjConnection = new Connection();
                ErrorDetail ObjErrorDetail = new ErrorDetail();
                string ConnectionStatus = "";
                int ErrorCode = 0;
                string[] arrDomainNameWithUserName = DomainNameWithUserName.Split('\\');

                string strDomainNameWithoutNetBIOS = "";

                // A dotted domain loses its last label. For example, "corp.local\svc": the last
                // label is "local", found at index 5, so Remove(5) gives "corp." and trimming the
                // dot leaves "corp".
                if (arrDomainNameWithUserName.First().Contains("."))
                {
                    strDomainNameWithoutNetBIOS = arrDomainNameWithUserName.First().Remove(arrDomainNameWithUserName.First().LastIndexOf(arrDomainNameWithUserName.First().Split('.').Last()));
                    strDomainNameWithoutNetBIOS = strDomainNameWithoutNetBIOS.TrimEnd('.');
                }
                else
                {
                    strDomainNameWithoutNetBIOS = arrDomainNameWithUserName.First();
                }


                // LOGON32_LOGON_NEW_CREDENTIALS applies the given credentials only to remote
                // access; local access keeps the current identity. A nonzero return means the
                // logon succeeded.
                if (LogonUser(arrDomainNameWithUserName.Last(), strDomainNameWithoutNetBIOS.TrimEnd('.'), Password, (int)LogonType.LOGON32_LOGON_NEW_CREDENTIALS, (int)LogonProvider.LOGON32_PROVIDER_DEFAULT, ref token) != 0)
                {
                    // The impersonation context is stored in m_wic and is not undone here, so
                    // later work on this thread runs as the logged-on user until it is undone.
                    // The identity holds its own copy of the token, so the logon token is closed.
                    m_wic = new WindowsIdentity(token).Impersonate();
                    new SafeAccessTokenHandle(token).Dispose();

                    ObjConnection.CheckOrCreateConnection(arrDomainNameWithUserName.First(), arrDomainNameWithUserName.Last(), Password, ServerIP, ref ConnectionStatus, @"", ref ErrorCode, ref ObjErrorDetail);


                    // No error, a multiple-connection result and a credential mismatch are all
                    // accepted; any other code makes the method return false.
                    switch (ErrorCode)
                    {
                        case (int)EErrorCodes.NoError:
                            break;
                        case (int)EErrorCodes.MultipleConnection:
                            break;
                        case (int)EErrorCodes.CredentialNotMatched:
                            break;
                        default:
                            lock (Locker_FailedFilesCount)
                            {
                                blnResult = false;
                            }
                            break;
                    }
                }


            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, "", m_LogFolderpath, false, false);
            }

            return blnResult;
        }

        /// <summary>
        /// Releases the component through Dispose(true), stops finalization of this object, then
        /// forces a full collection and waits for pending finalizers before returning.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }


            catch
            {

            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing, so the component is disposed at
            // most once.
            if (!disposed)
            {
                // The component is disposed only on the explicit path, where disposing is true.
                if (disposing)
                {
                    component.Dispose();
                }

                disposed = true;
            }
        }
    }
}
