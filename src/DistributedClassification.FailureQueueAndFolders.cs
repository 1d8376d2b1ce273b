/*
 * Supports folder classification runs. It lists the files in a folder, filters them by extension,
 * size and file mask, and hands them to the classifiers. It splits very large text into pieces for
 * ClassifyinChunks, and it records every failure. Failures enter the shared m_FailedDataTable
 * through InsertRowInDataTable under Locker_FailedFilesCount and are handed to InsertFailedData
 * once the table passes 100 rows. InsertRowInSQLite writes them into the SQLite tblErrorInfo
 * table, and InsertDataSQLiteToMainDB moves them on to the main SQL Server database in 1000-row
 * bulk copies. CreateColumnInFailedDataTable has to run before any row is queued, because rows are
 * filled by column name.
 */
using Aspose.Cells;
using Aspose.Note;
using Aspose.Pdf;
using Aspose.Slides;
using Aspose.Words;
using DataAccessLayer;
using SysazoDDCPro;
using Renci.SshNet;
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Text;
using XMLManager;
using EPocalipse.IFilter;
using System.Data;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Turns serialized template XML into a compact string. Long element names become short
        /// ones, the XML declaration, namespace attributes and wrapper elements are stripped, and
        /// every space is removed. The spaces inside values named in TagsName are then put back,
        /// HasCheckSum elements are dropped, and a closing &lt;/ps&gt; is appended. A null
        /// TaggedString throws on the first Replace and an empty string comes back. A null TagsName
        /// throws in the loop, so the partly compacted text is returned without the closing
        /// &lt;/ps&gt;.
        /// </summary>
        public string ReplaceTag(string TaggedString, List<string> TagsName)
        {
            string strCompacted = "";

            try
            {
                // Order matters in this chain. The full namespace declaration is turned into tps
                // before the separate xmlns pieces are stripped, because after that stripping the
                // long text would no longer match. Every pattern that contains a space is matched
                // before the blanket space removal near the end, since those patterns could not
                // match afterwards.
                strCompacted = TaggedString
                .Replace("<name>", "<n>").Trim()
                .Replace("</name>", "</n>").Trim()
                .Replace("<pattern>", "<p>").Trim()
                .Replace("</pattern>", "</p>").Trim()
                .Replace("<tag>", "<tg>").Trim()
                .Replace("</tag>", "</tg>").Trim()
                .Replace("<risklevel>", "<rl>").Trim()
                .Replace("</risklevel>", "</rl>").Trim()
                .Replace("<matchcount>", "<c>").Trim()
                .Replace("</matchcount>", "</c>").Trim()
                .Replace("<ps value=\"0\">", "").Trim()
                .Replace("<tgs value=\"0\">", "").Trim()
                .Replace("</ps>", "").Trim()
                .Replace("</tgs>", "").Trim()
                .Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "").Trim()
                .Replace("templates xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" value=\"0\"", "tps")

                .Replace("<template>", "<tp>")
                .Replace("</template>", "</tp>")
                .Replace("<patterns value=\"0\">", "")
                .Replace("</patterns>", "")

                .Replace(" xmlns:xsi=", "")
                .Replace("\"http://www.w3.org/2001/XMLSchema-instance\"", "")
                .Replace(" xmlns:xsd=", "")
                .Replace("\"http://www.w3.org/2001/XMLSchema\"", "")
                .Replace("value=\"0\"", "")
                .Replace("<Confidence>", "<cn>")
                .Replace("</Confidence>", "</cn>")
                .Replace("<monetaryvalue>", "<mv>")
                .Replace("</monetaryvalue>", "</mv>")

                .Replace("<Templates>", "<t>")
                .Replace("</Templates>", "</t>")
                .Replace("<templates>", "<t>")
                .Replace("</templates>", "</t>")

                .Replace(" association=\"OR\" value=\"0\"", "")
                .Replace(System.Environment.NewLine, "")
                .Trim().Replace(" ", "")
                .Replace("<patterns>", "<ps>");

                // Removing every space also joins multi-word values, so each tag name is restored
                // where it is a whole element value. For example, TagsName holding "Credit Card"
                // turns ">CreditCard<" back into ">Credit Card<". Text that is only part of a
                // value is left joined.
                for (int j = 0; j < TagsName.Count(); j++)
                {
                    string sNameNoSpaces = TagsName[j].Replace(" ", "");
                    string sTagName = TagsName[j];
                    strCompacted = strCompacted.Replace(">" + sNameNoSpaces + "<", ">" + sTagName + "<");

                }
                //to remove checksum tag which is only for template.

                strCompacted = strCompacted.Replace("<HasCheckSum>false</HasCheckSum>", "");
                strCompacted = strCompacted.Replace("<HasCheckSum>true</HasCheckSum>", "");

                // The </ps> and </patterns> removals above leave no closing tag, while
                // "<patterns>" became "<ps>", so the closing tag is added here once at the very
                // end.
                strCompacted = strCompacted + "</ps>";
            }
            catch (Exception Ex)
            {
            }
            return strCompacted;
        }

        /// <summary>
        /// Copies the rest of the stream into a byte array, 16 KB per Read, until Read returns 0.
        /// For a 40 KB stream that means reads of 16, 16 and 8 KB, and then 0 ends the loop. The
        /// stream itself is neither rewound nor closed.
        /// </summary>
        public byte[] StreamToByteArray(Stream input)
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                byte[] buffer = new byte[16 * 1024];
                using (ms = new MemoryStream())
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception Ex)
            {
            }
            // This line is reached only after an exception. A null input fails on the first Read
            // and yields an empty array.
            return ms.ToArray();
        }
        ///<summary>
        ///This method is used for reading data.If contents are too large, then it is diveded in peaces and processed in chunks. 
        ///</summary>  
        ///<param name="Value">Complete content of the file</param>
        ///<param name="IRegexProfileCollection">Profile objects of RegEx type</param>
        ///<param name="IStringProfileCollection">Profile objects of String (Case Insensitive) type</param>
        ///<param name="ICaseStringProfileCollection">Profile objects of String (Case Sensitive) type</param>
        ///<param name="iMatchCount">Array of integers containing Match Counts for template, tag and profile respectively</param>
        ///<param name="ObjErrorDetails">An object of ErrorDetails class</param>
        ///<returns>The method returns a Boolean value indicating classified or not</returns>
        ///<remarks></remarks>
        private bool ReadData(string Value, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            bool bIsClassified = false;
            try
            {
                WriteErrorLog("Enter in ReadData ", "", m_LogFolderpath,false,false);
                if (Value.Length > 0)
                {
                   // Text under 105,730,000 characters is classified in one ClassifyinChunks call.
                   // Longer text is rebuilt into chunks of about that size along line breaks.
                   if(Value.Length< 105730000)
                    {
                        if (ClassifyinChunks(Value, "", IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                        {
                            bIsClassified = true;
                        }
                    }
                    else
                    {
                        string sChunksData = "";
                        // The lines are appended without their separators, so line breaks are lost
                        // inside a chunk. A line is still added while the chunk is below the
                        // limit, so a chunk can pass the limit by up to one line. Once it is at or
                        // over the limit, the chunk is classified and the current line starts the
                        // next chunk. The result is true when any chunk classifies, and
                        // iMatchCount is passed to every chunk call.
                        string[] lines = Regex.Split(Value, Environment.NewLine);
                        for (int i = 0; i < lines.Count(); i++)
                        {
                            if (sChunksData.Length < 105730000)
                            {
                                sChunksData += lines[i];
                            }
                            else
                            {
                                if (ClassifyinChunks(sChunksData, "", IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                                {
                                    bIsClassified = true;
                                }
                                sChunksData = lines[i];
                            }
                        }

                        //Need to proccessed remaining chunk data
                        if (sChunksData != "")
                        {
                            if (ClassifyinChunks(sChunksData, "", IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                            {
                                bIsClassified = true;
                            }
                            sChunksData = "";
                        }
                    }
                }
                WriteErrorLog("Exit From ReadData ", "", m_LogFolderpath,false,false);
            }
            catch (Exception ex)
            {
                // A null Value fails at Value.Length, after the entry log line has been written,
                // and ends up here with false returned.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            return bIsClassified;
        }

        /// <summary>
        /// Appends one line, made of the current time, FilePath and Error separated by three
        /// spaces, to a log file in LogFolderpath, creating the folder if needed. bIsFailed wins
        /// over bIsSQL. With neither flag set, the line goes to the per-profile DCLogs file. Most
        /// callers put their message in FilePath and pass an empty Error. Every exception is
        /// swallowed, so logging never throws to the caller.
        /// </summary>
        public void WriteErrorLog(string FilePath, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            try
            {
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    // With no folder given, the Logs folder beside the executing assembly is used.
                    LogFolderpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + "\\Logs";
                }

                if (!Directory.Exists(LogFolderpath))
                {
                    Directory.CreateDirectory(LogFolderpath);
                }

                if (bIsFailed)
                {
                    File.AppendAllText(LogFolderpath + "\\FailedFile.txt", DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
                else if (bIsSQL)
                {
                    File.AppendAllText(LogFolderpath + "\\SQLInsertionLog.txt", DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
                else
                {
                    File.AppendAllText(LogFolderpath + "\\DCLogs_" + m_ProfileName + ".txt", DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
                // Size cap: every .txt file in the log folder over 1 MB is deleted after each
                // write, the file just written included. A file of exactly 1 MB stays, because
                // GetFileSizeInMB must return more than 1.
                IEnumerable<string> fileList = Directory.EnumerateFiles(LogFolderpath, "*.txt");

                foreach (var file in fileList)
                {
                    if (File.Exists(file) && GetFileSizeInMB(file) > 1)
                    {
                        File.Delete(file);
                    }
                }
                Dispose();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Defines the 13 columns of the failure table in the same order as the value list that
        /// InsertRowInSQLite builds for tblErrorInfo, from Id through Reserve3. Id and Reserve0 and
        /// Reserve1 are int and the rest are object. Calling this a second time on the same table
        /// throws on the duplicate column name, which is caught, and true is still returned.
        /// </summary>
        private bool CreateColumnInFailedDataTable()
        {
            bool IsSuccess = true;
            try
            {
                m_FailedDataTable.TableName = "tblErrorInfo";
                DataColumn col = new DataColumn("Id");
                col.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(col);

                col = new DataColumn("ClassifierType");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("AgentServer");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("FilePath");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("ErrorMessage");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("ErrorTime");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("Criticality");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("FileServer");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("ProfileId");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("Reserve0");
                col.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("Reserve1");
                col.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("Reserve2");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                col = new DataColumn("Reserve3");
                col.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(col);
                IsSuccess = true;
            }
            catch
            {

            }
            return IsSuccess;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, so it's
        /// becomes it''s. A null value stays null, and once concatenated it gives an empty literal
        /// ''.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds the comma-separated value list in tblErrorInfo column order, with numbers
        /// unquoted and strings quoted and escaped. ErrorTime is written with DateTime.ToString in
        /// the current culture. Any failure, such as the helper rejecting the insert, is swallowed.
        /// </summary>
        private void InsertRowInSQLite(int ID, string ClassifierType, string AgentServer, string FilePath, string ErrorMessage, DateTime ErrorTime, string Criticality, string FileServer, int ProfileId, int Reserve0, int Reserve1, string Reserve2, string Reserve3)
        {
            try
            {
                string sTableName = "tblErrorInfo";
                string sValues = ID.ToString() + ",'" + EscapeSqlValue(ClassifierType) + "','" + EscapeSqlValue(AgentServer) + "','" + EscapeSqlValue(FilePath) + "','" + EscapeSqlValue(ErrorMessage) + "','" + ErrorTime.ToString() + "','" + EscapeSqlValue(Criticality) + "','" + EscapeSqlValue(FileServer) + "'," + ProfileId.ToString() + "," + Reserve0.ToString() + "," + Reserve1.ToString() + ",'" + EscapeSqlValue(Reserve2) + "','" + EscapeSqlValue(Reserve3) + "'";
                ObjSQLiteHelper.InsertIntoDb(sTableName, sValues);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes every row that has a non-empty FilePath into tblErrorInfo. Id, Reserve0 and
        /// Reserve1 are written as 0 whatever the row holds, and ErrorTime is taken as the already
        /// formatted string. Rows are not removed from the DataTable. A row whose ProfileId is
        /// DBNull throws in Convert.ToInt32, so the method returns false before the commit.
        /// </summary>
        private bool InsertRowInSQLite(DataTable FailedDataTable)
        {
            bool IsSuccess = false;
            try
            {
                string sTableName = "tblErrorInfo";
                string sValues = string.Empty;
                foreach (DataRow dr in FailedDataTable.Rows)
                {
                    if (dr["FilePath"].ToString() != "")
                    {

                        int ID = 0;
                        string ClassifierType = dr["ClassifierType"].ToString();
                        string AgentServer = dr["AgentServer"].ToString();
                        string FilePath = dr["FilePath"].ToString();
                        string ErrorMessage = dr["ErrorMessage"].ToString();
                        string ErrorTime = dr["ErrorTime"].ToString();
                        string Criticality = dr["Criticality"].ToString();
                        string FileServer = dr["FileServer"].ToString();
                        int ProfileId = Convert.ToInt32(dr["ProfileId"]);
                        int Reserve0 = 0;
                        int Reserve1 = 0;
                        string Reserve2 = dr["Reserve2"].ToString();
                        string Reserve3 = dr["Reserve3"].ToString();
                        sValues = ID.ToString() + ",'" + EscapeSqlValue(ClassifierType) + "','" + EscapeSqlValue(AgentServer) + "','" + EscapeSqlValue(FilePath) + "','" + EscapeSqlValue(ErrorMessage) + "','" + EscapeSqlValue(ErrorTime) + "','" + EscapeSqlValue(Criticality) + "','" + EscapeSqlValue(FileServer) + "'," + ProfileId.ToString() + "," + Reserve0.ToString() + "," + Reserve1.ToString() + ",'" + EscapeSqlValue(Reserve2) + "','" + EscapeSqlValue(Reserve3) + "'";
                        ObjSQLiteHelper.InsertIntoDb(sTableName, sValues);
                    }
                }

                //COMMIT IT
                ObjSQLiteHelper.CommitTransaction();
                // Committing and then at once beginning a new transaction leaves the helper inside
                // an open transaction for the next inserts, and that is the state this method
                // expects on entry.
                ObjSQLiteHelper.BeginTransaction();
                IsSuccess = true;
            }
            catch (Exception Ex)
            {
            }
            return IsSuccess;
        }

        /// <summary>
        /// Queues one failure. It normalizes the path and message, maps share paths to logical
        /// paths, collects not-found files into m_DeleteRecord and replaces some library messages
        /// with plain ones. It then adds the row to m_FailedDataTable under the lock. A null
        /// FilePath or ErrorMessage throws, and the failure is dropped without a trace.
        /// </summary>
        private void InsertRowInDataTable(string ClassifierType, string AgentServer, string FilePath, string ErrorMessage, DateTime ErrorTime, string Criticality, string FileServer, int ProfileId, int Reserve0 = 0, int Reserve1 = 0, string Reserve2 = "", string Reserve3 = "")
        {
            try
            {
                // Apostrophes are removed from the message. The long-path prefix that
                // GetWin32LongPath adds is turned back into a plain UNC start, so
                // \\?\UNC\srv\share\a.txt becomes \\srv\share\a.txt.
                ErrorMessage = ErrorMessage.Replace("'", "").Replace("\\\\?\\UNC\\", "\\\\");
                FilePath = FilePath.Replace("\\\\?\\UNC\\", "\\\\");

                if (m_ComponentType == "windows")
                {
                    // Only the first share in m_IFSAShareInfo whose SharePath starts FilePath is
                    // used. Replace swaps every occurrence of that SharePath, not only the leading
                    // one, in both the path and the message. The windows, unix and linux branches
                    // do the same work, and any other component type keeps the path as it is.
                    var matchingShares = m_IFSAShareInfo.Where(share => FilePath.StartsWith(share.SharePath));

                    if (matchingShares.Count() > 0)
                    {
                        string SharePath = matchingShares.First().SharePath;
                        string LogicalPath = matchingShares.First().LogicalPath;
                        FilePath = FilePath.Replace(SharePath, LogicalPath);
                        ErrorMessage = ErrorMessage.Replace(SharePath, LogicalPath);
                    }
                }
                else if (m_ComponentType == "unix")
                {
                    var matchingShares = m_IFSAShareInfo.Where(share => FilePath.StartsWith(share.SharePath));

                    if (matchingShares.Count() > 0)
                    {
                        string SharePath = matchingShares.First().SharePath;
                        string LogicalPath = matchingShares.First().LogicalPath;
                        FilePath = FilePath.Replace(SharePath, LogicalPath);
                        ErrorMessage = ErrorMessage.Replace(SharePath, LogicalPath);
                    }
                }
                else if (m_ComponentType == "linux")
                {
                    var matchingShares = m_IFSAShareInfo.Where(share => FilePath.StartsWith(share.SharePath));

                    if (matchingShares.Count() > 0)
                    {
                        string SharePath = matchingShares.First().SharePath;
                        string LogicalPath = matchingShares.First().LogicalPath;
                        FilePath = FilePath.Replace(SharePath, LogicalPath);
                        ErrorMessage = ErrorMessage.Replace(SharePath, LogicalPath);
                    }
                }

                // This test runs after the share mapping, so m_DeleteRecord receives the logical
                // path, and before the message rewrites below.
                if (ErrorMessage.StartsWith("Could not reclassify file. Selected file could not be found."))
                {
                    m_DeleteRecord.Add(FilePath);
                }

                // Messages that start with these prefixes, compared without case, are replaced
                // with fixed user-facing text. Any other message is kept as it was normalized
                // above.
                if (ErrorMessage.StartsWith("End of Central", StringComparison.OrdinalIgnoreCase) || ErrorMessage.StartsWith("Offset to Central", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File cannot be processed.";
                }
                else if (ErrorMessage.StartsWith("Index was outside", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File type is not supported.";
                }
                else if (ErrorMessage.StartsWith("Invalid character in the given encoding", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File is failed to be classified.";
                }


                // Builds the time in the fixed form yyyy-MM-dd HH:mm:ss with a 24-hour clock, so
                // it does not depend on the current culture's date format.
                string sErrorTime = ErrorTime.ToString("yyyy") + "-" + ErrorTime.ToString("MM") + "-" + ErrorTime.ToString("dd") + " " + ErrorTime.ToString("HH") + ":" + ErrorTime.ToString("mm") + ":" + ErrorTime.ToString("ss");

                // Rows are added under the lock that guards the failure table, whichever lock the
                // caller holds.
                lock (Locker_FailedFilesCount)
                {
                    DataRow dr = m_FailedDataTable.NewRow();
                    dr["ClassifierType"] = ClassifierType;
                    dr["AgentServer"] = AgentServer;
                    dr["FilePath"] = FilePath;
                    dr["ErrorMessage"] = ErrorMessage;
                    dr["ErrorTime"] = sErrorTime;
                    dr["Criticality"] = Criticality;
                    dr["FileServer"] = FileServer;
                    dr["ProfileId"] = ProfileId;
                    dr["Reserve0"] = Reserve0;
                    dr["Reserve1"] = Reserve1;
                    dr["Reserve2"] = Reserve2;
                    dr["Reserve3"] = Reserve3;
                    // m_FailedFilesCount counts every failure queued, including rows that are
                    // later passed on.
                    m_FailedFilesCount++;
                    m_FailedDataTable.Rows.Add(dr);
                    // The handoff to InsertFailedData happens when the 101st row is added, still
                    // inside the lock, so no other thread adds rows in the meantime.
                    if (m_FailedDataTable.Rows.Count > 100)
                    {
                        InsertFailedData(ref m_TempFailedDT, ref m_CopyDataTable);
                    }
                }
            }
            catch (Exception Ex)
            {
            }
        }

        /// <summary>
        /// Moves queued failures from SQLite to the main database, 1000 rows per call, and recurses
        /// while each bulk copy succeeds. Each batch is deleted locally only after the server
        /// accepted it, so the next batch starts at the same Start. When no rows come back, the
        /// SQLite file is recreated once it exceeds 1 GB.
        /// </summary>
        private bool InsertDataSQLiteToMainDB(int Start, int Range)
        {
            bool IsSuccess = false;
            try
            {
                // Start and a fixed size of 1000 go to the helper in "limit" mode, whatever Range
                // holds.
                SQLiteDataReader objReader = ObjSQLiteHelper.GetDataFromSQLite("tblErrorInfo", Start, 1000, "limit");
               
                if (objReader.HasRows)
                {
                    // Load adds to the rows already in the shared table, so it is emptied first:
                    // the rows of a batch whose bulk copy failed are still queued and are read
                    // again here.
                    m_FailedSQLiteTOMainDBDataTable.Clear();
                    m_FailedSQLiteTOMainDBDataTable.Load(objReader);
                    int iRowCount = m_FailedSQLiteTOMainDBDataTable.Rows.Count;
                    if (iRowCount > 0)
                    {
                        if (BulkErrorInfoInsertInMainDB(m_FailedSQLiteTOMainDBDataTable))
                        {
                            ObjSQLiteHelper.DeleteDataFromSQLite("tblErrorInfo", iRowCount);
                            // After a successful copy, the batch's rows are deleted from SQLite
                            // and the method calls itself with the same Start. For example, 2500
                            // queued rows give nested calls that copy 1000, 1000 and 500 rows, and
                            // then a call that finds no rows. The inner calls' results do not
                            // change this call's true. A failed copy stops the recursion and
                            // returns false.
                            InsertDataSQLiteToMainDB(Start, 1000);
                            IsSuccess = true;
                        }
                    }
                    else
                    {
                        ErrorDetail objErrorDetails = new ErrorDetail();
                        string strSqlitePath = m_DllFolderPath + "\\SQLite";
                        if (!Directory.Exists(strSqlitePath))
                        {
                            System.IO.Directory.CreateDirectory(strSqlitePath);
                        }
                        FileInfo SQLFile = new FileInfo(strSqlitePath + "\\" + this.m_ProfileName + ".sqlite");
                        // Bytes are divided by 1024 three times to give gigabytes, so a file of
                        // 1,610,612,736 bytes gives 1.5. Over 1, the file is deleted and an empty
                        // database is created under the profile name.
                        if (SQLFile.Length / 1024.0f / 1024.0f / 1024.0 > 1)
                        {
                           File.Delete(SQLFile.FullName);
                            ObjSQLiteHelper.CreateDataBase(strSqlitePath, this.m_ProfileName, ref objErrorDetails);
                        }
                        return IsSuccess = true;
                    }
                }
                // Load closes the reader; one with no rows is closed here.
                objReader.Close();
            }
            catch (Exception Ex)
            {
                // Any failure, such as the reader or the SQLite delete throwing, is logged and
                // false is returned.
                WriteErrorLog("InsertDataSQLiteToMainDB : " + Ex.Message, "", m_LogFolderpath,false,false);
            }
            return IsSuccess;
        }

        /// <summary>
        /// Bulk-copies the table into the main database, into the table named by its TableName.
        /// With no column mappings, source columns go to destination columns by position, so column
        /// order has to match. The table is cleared only after a successful copy. A failed copy is
        /// logged and returns false, and m_bIsMainSQLRunning stays set.
        /// </summary>
        private bool BulkErrorInfoInsertInMainDB(DataTable FailedDataTable)
        {
            bool IsSucess = false;
            try
            {
                // Once an earlier connection failure has cleared m_bIsMainSQLRunning, every call
                // returns false here without trying the server.
                if (!m_bIsMainSQLRunning)
                {
                    return IsSucess;
                }
                if (m_SqlConnection.State.ToString() == "Closed")
                {
                    m_SqlConnection.Open();
                }
                using (var bulkCopy = new SqlBulkCopy(m_SqlConnection))
                {
                    bulkCopy.DestinationTableName = FailedDataTable.TableName;
                    try
                    {
                        bulkCopy.WriteToServer(FailedDataTable);
                        IsSucess = true;
                        FailedDataTable.Clear();
                        
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("DisServer Bulk Insertion Failed : " + ex.Message, "", m_LogFolderpath,false,false);
                    }
                }
            }
            catch (Exception Ex)
            {
                // Failures outside the copy itself, such as Open throwing, mark the main server as
                // down, so the early return above applies to later calls.
                m_bIsMainSQLRunning = false;
                WriteErrorLog("BulkErrorInfoInsertInMainDB : " + Ex.Message, "", m_LogFolderpath,false,false);
            }
            return IsSucess;
        }

        private void ErrorInfoInsertInMainDB(DataTable FailedDataTable)
        {
        }

        /// <summary>
        /// Returns true only when strictly more minutes than iTimeIntervalInMin have passed since
        /// dLastWriteTime, and then moves dLastWriteTime to now through the ref, which restarts the
        /// caller's timer. With an interval of 5, a last write 6 minutes ago gives true. A last
        /// write exactly 5 minutes ago gives false.
        /// </summary>
        private bool CheckTimeIntervalInMin(int iTimeIntervalInMin, ref DateTime dLastWriteTime)
        {
            bool bIsTimeexcceded = false;
            try
            {
                if ((DateTime.Now - dLastWriteTime).TotalMinutes > iTimeIntervalInMin)
                {
                    bIsTimeexcceded = true;
                    dLastWriteTime = DateTime.Now;
                }
            }
            catch (Exception Ex)
            {

            }
            return bIsTimeexcceded;
        }

        /// <summary>
        /// Lists the files directly in FolderPath, leaving out unsupported extensions compared
        /// without case. When FileSizeLimit is not 0, it keeps only files strictly smaller than the
        /// limit, compared in bytes with file.Length, so a file of exactly the limit is left out.
        /// The filtering is deferred and runs each time the caller iterates. If the listing throws
        /// here, null is returned and ErrorString is set under the failure lock.
        /// </summary>
        private IEnumerable<FileInfo> EnumerateFiles(Profile ObjProfile, string FolderPath, List<string> NotSupportedFileExtention, double FileSizeLimit, string FileServer, int ProfileId)
        {
            IEnumerable<FileInfo> files = null;
            try
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(FolderPath);
                    if (FileSizeLimit != 0)
                    {
                        files = di.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Where(file => !NotSupportedFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase) && (ulong)file.Length < FileSizeLimit);
                    }
                    else
                    {
                        files = di.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Where(file => !NotSupportedFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                    }
                }
                catch (Exception ex)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        ErrorString = "One or more folders failed to scan.";
                        WriteErrorLog("Function Name -> EnumerateFiles : " + ex.Message, "", m_LogFolderpath,false,false);
                    }
                }
            }
            catch (Exception Ex)
            { }

            return files;
        }

        /// <summary>
        /// Walks the folder tree depth first. Each subfolder is appended before its own subfolders,
        /// so a parent always comes before its children. If a folder cannot be read, the exception
        /// ends only that branch, and the entries found so far stay in DirectoryList, which is both
        /// filled through the ref and returned.
        /// </summary>
        private List<string> DirSearch(Profile ObjProfile, string RootDir, ref List<string> DirectoryList)
        {
            try
            {
                foreach (string subDir in Directory.EnumerateDirectories(RootDir))
                {
                    DirectoryList.Add(subDir);
                    DirSearch(ObjProfile, subDir, ref DirectoryList);
                }
            }
            catch (Exception Ex)
            {
            }
            return DirectoryList;
        }

        /// <summary>
        /// Returns the subfolders below FolderPath that match searchPattern, at the depth searchOpt
        /// gives. If the enumeration throws on access or on path length, an empty list comes back.
        /// </summary>
        public IEnumerable<string> EnumerateDirectory(string FolderPath, string searchPattern, SearchOption searchOpt)
        {
            List<string> dirFolders = new List<string>();
            try
            {
                // Collect the sub-folders below the given folder
                dirFolders = new List<string>(Directory.EnumerateDirectories(FolderPath, searchPattern, searchOpt));
                for (int i = 0; i < dirFolders.Count(); i++)
                {
                    try
                    {
                        Directory.GetDirectories(dirFolders[i]);
                    }
                    catch (Exception)
                    {
                    }
                }
                foreach (var item in dirFolders)
                {
                }
            }
            catch (UnauthorizedAccessException ex)
            {
            }
            catch (PathTooLongException ex)
            {
            }

            // Only the two exception types caught above produce the empty list. Any other failure
            // from the enumeration, such as DirectoryNotFoundException for a missing folder, goes
            // on to the caller.
            return dirFolders;
        }

        ///<summary>
        ///This method is used for classifying each file from Folder
        ///</summary>   
        private void GetAllFilesFromFolder(Profile ObjProfile, DirectoryInfo ObjFolderPath, List<string> NotSupportedFileExtention, double FileSizeLimit, List<string> IncludeFileExtention, List<string> ExcludeFileExtention, List<string> IncludeWildCard, List<string> ExcludeWildCard, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, string FileServer, int ProfileId)
        {
            try
            {
                IEnumerable<FileInfo> files = null;
                try
                {
                    WriteErrorLog("Classification Folder Path : " + ObjFolderPath.FullName, "", m_LogFolderpath,false,false);
                   
                    IEnumerable<FileInfo> ObjFiles = null;
                    // When EnumerateFiles returns null, the Where calls below throw
                    // ArgumentNullException in the include and exclude modes, which the catch here
                    // logs. In any other mode, ObjFiles stays null and nothing is classified.
                    files = EnumerateFiles(ObjProfile, ObjFolderPath.FullName, NotSupportedFileExtention, FileSizeLimit, FileServer, ProfileId);

                    // Include Selected keeps files matched by extension or by wildcard and removes
                    // duplicates by FullName, so a .pdf file matched both ways is classified once.
                    // Exclude Selected applies both exclusions one after the other. Any other mode
                    // keeps every listed file.
                    if (ObjProfile.FileMask.Mode == "Include Selected")
                    {
                        var IncludeFilesExt = files.Where(file => IncludeFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                        var IncludeWildCardFiles = files.Where(file => IsMatchWildCard(IncludeWildCard, file.Extension));
                        ObjFiles = IncludeFilesExt.Concat(IncludeWildCardFiles);

                        ObjFiles = ObjFiles.GroupBy(x => x.FullName).Select(x => x.First());
                    }
                    else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                    {
                        var ExcludeFilesExt = files.Where(file => !ExcludeFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                        var ExcludeWildCardFiles = ExcludeFilesExt.Where(file => !IsMatchWildCard(ExcludeWildCard, file.Extension));

                        ObjFiles = ExcludeWildCardFiles;
                    }
                    else
                    {
                        ObjFiles = files;
                    }

                    if (ObjFiles != null)
                    {
                        // Folder classification sends the filtered files to GetSensitiveFolder.
                        // Otherwise they go to GetSensitive, split by image type.
                        if (m_FolderClassification)
                        {
                           GetSensitiveFolder(ObjProfile, ObjFiles, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, FileServer, ProfileId, true);
                        }
                        else
                        {
                            // THREADCOUNT is set just before each GetSensitive call, so the OCR
                            // image files run with 1 after the other files ran with 20, and the
                            // two calls run one after the other. Because the queries are deferred,
                            // each call lists the folder again. Without OCR, files with image
                            // extensions are never passed on.
                            if (m_bOCREnable)
                            {
                                var NonImageFiles = ObjFiles.Where(file => !OCRImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                                THREADCOUNT = 20;
                                GetSensitive(ObjProfile, NonImageFiles, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, FileServer, ProfileId, true);

                                var OcrImageFiles = ObjFiles.Where(file => OCRImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                                THREADCOUNT = 1;
                                GetSensitive(ObjProfile, OcrImageFiles, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, FileServer, ProfileId, true);
                            }
                            else
                            {
                                var NonImageFiles = ObjFiles.Where(file => !ImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                                THREADCOUNT = 20;
                                GetSensitive(ObjProfile, NonImageFiles, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, FileServer, ProfileId, true);
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {                    
                    ErrorString = "One or more folders failed to scan.";
                    WriteErrorLog("GetAllFilesFromFolder  Folder Path 1 : " + ObjFolderPath.FullName, "", m_LogFolderpath, false, false);
                    WriteErrorLog(Ex.Message, "", m_LogFolderpath,false,false);
                    return;
                }
            }
            catch (Exception Ex)
            {
                ErrorString = "One or more folders failed to scan.";
                WriteErrorLog("GetAllFilesFromFolder  Folder Path 2 : " + ObjFolderPath.FullName, "", m_LogFolderpath,false,false);
                WriteErrorLog(Ex.Message, "", m_LogFolderpath,false,false);
            }
        }

        ///<summary>
        ///This method returns actual path of the file or document, is used in case of length of the path is greater then that of the standerd window path length
        ///</summary>   
        ///<param name="path">Path of the file or folder</param>
        ///<returns>Returns actual path</returns>
        private string GetWin32LongPath(string path)
        {
            try
            {
                // Paths that already carry the prefix are left alone. Otherwise every double
                // backslash becomes \\?\UNC\, so \\srv\share\f.txt turns into
                // \\?\UNC\srv\share\f.txt. A local path such as C:\a\f.txt has no double backslash
                // and comes back unchanged. A null path throws on StartsWith, and null is
                // returned.
                if (!path.StartsWith("\\\\?\\UNC\\"))
                {
                    path = path.Replace("\\\\", "\\\\?\\UNC\\");
                }
            }
            catch (Exception Ex)
            {
            }
            return path;
        }
        ///<summary>
        ///This method is returs file size in MB 
        ///</summary>   
        ///<param name="str_FilePath"> Path of the File</param>
        ///<returns>Returns file size in MB</returns>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double DLegthInMB = 0;
            try
            {
                FileInfo ObjFileinfo = new FileInfo(str_FilePath);
                // Bytes are divided by 1024 twice, so 1,572,864 bytes gives 1.5. A missing or
                // unreadable file throws on Length and gives 0.
                DLegthInMB = (double)ObjFileinfo.Length / (1024.0f) / (1024.0f);
            }
            catch (Exception ex)
            {
            }
            return DLegthInMB;
        }

        private bool ReadDBInfo()
        {
            bool IsSuccess = false;
            try
            {
                string sFilePath = m_DllFolderPath;
                // When running as SysazoDDCExt.exe, dbinfo.dat is looked for in the DDCModule
                // subfolder.
                if (Assembly.GetExecutingAssembly().Location.EndsWith("SysazoDDCExt.exe") && !sFilePath.EndsWith("\\DDCModule"))
                {
                    sFilePath = sFilePath + "\\DDCModule";
                }

                // dbinfo.dat is read as UTF-16 and needs at least six lines. Line index 1 holds
                // the server. Index 2 holds the authentication flag, where 0 means SQL login with
                // the user at index 3 and the encrypted password at index 4. Index 5 holds the
                // database name, and index 0 is not used. With fewer lines, false is returned and
                // m_DBInfo is left untouched.
                string[] DBInfoData = System.IO.File.ReadAllLines(sFilePath + "\\dbinfo.dat", Encoding.Unicode);

                if (DBInfoData.Length > 5)
                {
                    m_DBInfo = new DatabaseInfo();
                    m_DBInfo.ServerName = DBInfoData[1];
                    m_DBInfo.WindowsAuthentication = true;
                    // A non-numeric flag makes int.Parse throw after m_DBInfo has already been
                    // replaced, so the object keeps the server name and false is returned. Any
                    // non-zero flag keeps Windows authentication and leaves the user and password
                    // unset.
                    if (int.Parse(DBInfoData[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = DBInfoData[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(DBInfoData[4]);//4
                    }
                    m_DBInfo.DatabaseName = DBInfoData[5];//5
                    IsSuccess = true;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error ReadDBInfo : " + ex.Message, "", m_LogFolderpath,false,false);
            }
            return IsSuccess;
        }
    }
}
