/*
 * Records scan failures and writes them out, decides whether a file must be scanned again, and
 * pulls the text out of zip-packaged office files for pattern matching. Failure rows collect in
 * m_FailedDataTable and are moved into the m_TempFailedDataTable batch. The batch is then written
 * to the main SQL database or to SQLite, and the ref flags carry pending state from one call to
 * the next. The change check compares a marker built from the profile checksum, write time and
 * size with the one stored beside the file. Most parsers hand each extracted block to ReadData,
 * which adds to iMatchCount, and report failure through ObjErrorDetails instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using XMLManager;
using System.Collections;
using System.Security.Cryptography;
using System.Reflection;
using Renci.SshNet;
using System.IO.Compression;
using System.Xml;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        #region Function for Insert and Retry of Error and DB Switching
        /// <summary>
        /// Called once per processed file. It counts the file as scanned when bIsFirst is set, and
        /// every so often moves the buffered failure rows into the batch and writes that batch.
        /// TempFailedDT and CopyDataTable are passed by ref so the caller keeps them between calls:
        /// TempFailedDT stays true while a batch is still unwritten. CopyDataTable stays true until
        /// a non-empty buffer has actually been moved.
        /// </summary>
        private void InsertFailedData(FileInfo objFileInfo, string Tags,bool bIsFirst, ref bool TempFailedDT, ref bool CopyDataTable, ErrorDetail ObjErrorDetails)
        {
            try
            {
                lock (Locker_ScannedFilesCount)
                {
                    if (bIsFirst)
                    {
                        m_ScannedFilesCount = m_ScannedFilesCount + 1;
                    }
                    iTempCount = iTempCount + 1;
                    // iTempCount is reset to 0 inside this block, so the block runs when the count
                    // reaches 1001, once in every 1001 calls. Example: after the reset, calls 1 to
                    // 1000 leave it at 1000 and call 1001 enters.
                    if (iTempCount > 1000)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        iTempCount = 0;
                        // Set before the reconnect test so the buffer is moved below even when no
                        // reconnect is tried this time.
                        CopyDataTable = true;
                        // A reconnect is tried only while the main database is marked as not
                        // running and CheckTimeIntervalInMin(180, ...) agrees. The timestamp is
                        // passed by reference to that check.
                        if (CheckTimeIntervalInMin(180, ref dLastWriteTime) && m_bIsMainSQLRunning == false)
                        {
                           
                            // These three calls are separate statements, so all of them run even
                            // when an earlier one fails. Only their combined result decides the
                            // state.
                            bool bDBInfoRead = ReadDBInfo(m_ObjProfile);


                            bool bConn = MakeSQLConnection(m_DBInfo);
                            bool bResErrorTableExitsOrNot = CheckErrorTableExistance();
                            if (bDBInfoRead && bConn && bResErrorTableExitsOrNot)
                            {
                                m_bIsMainSQLRunning = true;
                                // Runs only right after a successful reconnect, and only while
                                // m_bSQLiteToMainDB is false.
                                if (m_bSQLiteToMainDB == false)
                                {
                                    SQLiteToMainDB();
                                }
                            }
                            else
                            {
                                // Marking the database as not running lets the next qualifying
                                // call try to reconnect again.
                                m_bIsMainSQLRunning = false;
                            }
                        }
                    }
                        
                    
                }
                // Both overloads take Locker_FailedFilesCount before Locker_FailedDataTable. Any
                // code that takes both locks should keep that order.
                if (CopyDataTable)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (m_FailedDataTable.Rows.Count > 0)
                        {
                            // The rows are copied and the buffer cleared under the same lock that
                            // guards adding failed rows, so no row is added between copy and
                            // clear. The batch is taken under the lock of its writes too, and a
                            // batch still pending after both writes failed keeps its rows.
                            lock (Locker_FailedDataTable)
                            {
                                TakeFailedRowsIntoBatch();
                            }
                            m_FailedDataTable.Clear();
                            TempFailedDT = true;
                            // Both flags change only when rows were really moved. With an empty
                            // buffer, CopyDataTable stays true and TempFailedDT keeps its earlier
                            // value.
                            CopyDataTable = false;
                        }
                    }
                   
                }
                // Runs on this call when rows were just moved, or when an earlier call left a
                // batch unwritten.
                if (TempFailedDT)
                {
                    lock (Locker_FailedDataTable)
                    {
                        if (m_TempFailedDataTable.Rows.Count > 0)
                        {
                            // While m_bSQLiteToMainDB is true the batch goes to SQLite only and
                            // the main database is not tried.
                            if (m_bSQLiteToMainDB)
                            {
                                if (InsertRowInSQLite(m_TempFailedDataTable))
                                {
                                    m_TempFailedDataTable.Clear();
                                    TempFailedDT = false;
                                }

                            }
                            else
                            {
                                // The main database is tried first and SQLite only when that
                                // fails. In this method, only a successful SQLite write clears the
                                // batch and resets TempFailedDT. After two failed writes the rows
                                // stay for the next call.
                                if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                                {
                                    if (InsertRowInSQLite(m_TempFailedDataTable))
                                    {
                                        m_TempFailedDataTable.Clear();
                                        TempFailedDT = false;
                                    }
                                }
                                
                            }
                        }
                    }
                }
                
            }
            catch(Exception ex)
            {
                // The exception is logged and not rethrown, so the ref flags keep whatever values
                // they had been given before the failure.
                WriteErrorLog("InsertFailedData : " + ex.Message, "", m_LogFolderpath, false, false);
            }

        }
        /// <summary>
        /// Takes the buffered failure rows into the pending batch. A batch still pending after both
        /// of its writes failed keeps its rows, and the new ones are added to it.
        /// </summary>
        private void TakeFailedRowsIntoBatch()
        {
            // When a batch is still pending, Merge appends the new rows to it. Otherwise Copy
            // replaces the batch with a new table holding the buffer's schema and rows, so
            // clearing the buffer afterwards does not empty the batch.
            if (m_TempFailedDataTable.Rows.Count > 0)
            {
                m_TempFailedDataTable.Merge(m_FailedDataTable);
            }
            else
            {
                m_TempFailedDataTable = m_FailedDataTable.Copy();
            }
        }
        /// <summary>
        /// Does the same move-and-write work as the per-file overload but without the counters. The
        /// GC pass, CopyDataTable = true and the reconnect test run on every call instead of once
        /// in 1001 calls.
        /// </summary>
        private void InsertFailedData( ref bool TempFailedDT, ref bool CopyDataTable)
        {
            try
            {
               
                GC.Collect();
                GC.WaitForPendingFinalizers();
                CopyDataTable = true;
                // Uses the same 180-minute check, timestamp and reconnect sequence as the per-file
                // overload, so both share one reconnect schedule.
                if (CheckTimeIntervalInMin(180, ref dLastWriteTime) && m_bIsMainSQLRunning == false)
                {
                    bool bDBInfoRead = ReadDBInfo(m_ObjProfile);
                    bool bConn = MakeSQLConnection(m_DBInfo);
                    bool bResErrorTableExitsOrNot = CheckErrorTableExistance();
                    if (bDBInfoRead && bConn && bResErrorTableExitsOrNot)
                    {
                        m_bIsMainSQLRunning = true;
                        if (m_bSQLiteToMainDB == false)
                        {
                            SQLiteToMainDB();
                        }
                    }
                    else
                    {
                        m_bIsMainSQLRunning = false;
                    }
                }

                if (CopyDataTable)
                {
                    // Takes the locks in the same order as the per-file overload and moves the
                    // rows with the same helper.
                    lock (Locker_FailedFilesCount)
                    {
                        if (m_FailedDataTable.Rows.Count > 0)
                        {
                            lock (Locker_FailedDataTable)
                            {
                                TakeFailedRowsIntoBatch();
                            }
                            m_FailedDataTable.Clear();
                            TempFailedDT = true;
                            CopyDataTable = false;
                        }
                    }
                }
                if (TempFailedDT)
                {
                    lock (Locker_FailedDataTable)
                    {
                        if (m_TempFailedDataTable.Rows.Count > 0)
                        {
                            if (m_bSQLiteToMainDB)
                            {
                                if (InsertRowInSQLite(m_TempFailedDataTable))
                                {
                                    m_TempFailedDataTable.Clear();
                                    TempFailedDT = false;
                                }

                            }
                            else
                            {
                                // The order of writes matches the per-file overload: main database
                                // first, then SQLite as the fallback, and only a successful SQLite
                                // write clears the batch.
                                if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                                {
                                    if (InsertRowInSQLite(m_TempFailedDataTable))
                                    {
                                        m_TempFailedDataTable.Clear();
                                        TempFailedDT = false;
                                    }
                                }

                            }                            
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                WriteErrorLog("InsertFailedData : " + ex.Message, "", m_LogFolderpath, false, false);
            }
        }
        #endregion
        #region Function for File Modification
        /// <summary>
        /// Returns true when the file must be scanned and false when its stored marker shows it is
        /// unchanged for this profile. A failure while checking also returns true, because bResult
        /// starts as true. When the check fails, the file is queued in FailedFiles if bIsFirst is
        /// set; otherwise a failure row is recorded.
        /// </summary>
        public bool checkNewOrModified(XMLManager.Profile ObjProfile, FileInfo ObjFileInfo, string ProfileCheckSum, bool bIsFirst, string FileServer, int ProfileId)
        {
            bool bResult = true;
            try
            {
                long len = ObjFileInfo.Length;
                // The marker joins the checksum, the last write time as MM/dd/yyyy HH:mm:ss, and
                // the length in bytes. Example: checksum "abc" and 512 bytes give
                // "<PCHK>abc</PCHK><DATE>…</DATE><SIZE>512</SIZE>". Any change to the checksum,
                // the time to the second, or the size makes it differ from the stored value.
                string strExpectedMarker = "<PCHK>" + ProfileCheckSum + "</PCHK><DATE>" + ObjFileInfo.LastWriteTime.ToString("MM") + "/" + ObjFileInfo.LastWriteTime.ToString("dd") + "/" + ObjFileInfo.LastWriteTime.ToString("yyyy") + " " + ObjFileInfo.LastWriteTime.ToString("HH") + ":" + ObjFileInfo.LastWriteTime.ToString("mm") + ":" + ObjFileInfo.LastWriteTime.ToString("ss") + "</DATE><SIZE>" + len.ToString() + "</SIZE>";
                // The stored marker is read from an alternate data stream named DATE_SIZE on the
                // file itself.
                string strAlternateData = PInvokeWin32Api.ReadAlternateStream(ObjFileInfo.FullName, "DATE_SIZE");
                // A zero-length file with no stored marker is scanned. With no marker but a
                // non-zero length, the next test also returns true, because an empty string never
                // equals the built marker.
                if (strAlternateData == "" && len == 0)
                {
                    bResult = true;
                }
                else if (Assembly.GetExecutingAssembly().Location.EndsWith("SysazoDDCExt.exe") || strExpectedMarker != strAlternateData)
                {
                    bResult = true;
                }
                else
                {
                    // An unchanged file still counts as scanned, but only on the first pass,
                    // matching the counting in InsertFailedData.
                    lock (Locker_ScannedFilesCount)
                    {
                        if (bIsFirst)
                        { 
                            m_ScannedFilesCount = m_ScannedFilesCount + 1;
                        }
                    }
                    bResult = false;
                }

            }
            catch (Exception exx)
            {
                // On the first pass the file is only queued in FailedFiles, and the Contains check
                // stops the same entry from being added twice. On a later pass a failure row with
                // type "DS" and the exception message is recorded instead.
                if (bIsFirst)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (FailedFiles.Contains(ObjFileInfo) == false)
                        {
                            FailedFiles.Add(ObjFileInfo);
                        }
                    }
                }
                else
                {
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, ObjFileInfo.FullName, exx.Message, DateTime.Now, "", FileServer, ProfileId, 0, 0, "", "");
                    }

                }

            }
            return bResult;


        }
        /// <summary>
        /// Makes the same decision as checkNewOrModified and keeps the same counting and failure
        /// handling. The size and write time still come from ObjFileInfo, but the stored marker is
        /// an extended attribute read over the given SSH client at LinuxLogicalPath.
        /// </summary>
        public bool checkNewOrModifiedInLinux(XMLManager.Profile ObjProfile, FileInfo ObjFileInfo, string ProfileCheckSum, bool bIsFirst, string FileServer, int ProfileId,SshClient ObjSshClient,string LinuxLogicalPath)
        {
            bool bResult = true;
            try
            {
                long len = ObjFileInfo.Length;
                string strExpectedMarker = "<PCHK>" + ProfileCheckSum + "</PCHK><DATE>" + ObjFileInfo.LastWriteTime.ToString("MM") + "/" + ObjFileInfo.LastWriteTime.ToString("dd") + "/" + ObjFileInfo.LastWriteTime.ToString("yyyy") + " " + ObjFileInfo.LastWriteTime.ToString("HH") + ":" + ObjFileInfo.LastWriteTime.ToString("mm") + ":" + ObjFileInfo.LastWriteTime.ToString("ss") + "</DATE><SIZE>" + len.ToString() + "</SIZE>";
                // The attribute name DATE_SIZE matches the Windows stream name, so both checks
                // compare against the same marker format.
                string strAlternateData = m_LinuxExtAttribute.GetAttribute(ObjSshClient, LinuxLogicalPath,"DATE_SIZE");
                if (strAlternateData == "" && len == 0)
                {
                    bResult = true;
                }
                else if (Assembly.GetExecutingAssembly().Location.EndsWith("SysazoDDCExt.exe") || strExpectedMarker != strAlternateData)
                {
                    bResult = true;
                }
                else
                {
                    lock (Locker_ScannedFilesCount)
                    {
                        if (bIsFirst)
                        {
                            m_ScannedFilesCount = m_ScannedFilesCount + 1;
                        }
                    }
                    bResult = false;
                }

            }
            catch (Exception exx)
            {
                if (bIsFirst)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (FailedFiles.Contains(ObjFileInfo) == false)
                        {
                            FailedFiles.Add(ObjFileInfo);
                        }
                    }
                }
                else
                {
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, ObjFileInfo.FullName, exx.Message, DateTime.Now, "", FileServer, ProfileId, 0, 0, "", "");
                    }

                }

            }
            return bResult;


        }

        #endregion

        #region Function for Parse XSLX,DOCX,ODS

        /// <summary>
        /// Reads a spreadsheet package in two passes. Each passes its text to ReadData, which adds
        /// matches into iMatchCount. Opening the archive happens outside the try, so a missing or
        /// non-zip file throws to the caller instead of setting ObjErrorDetails.
        /// </summary>
        private void ParseDataXl(string filePath, string loc, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive archive = ZipFile.OpenRead(filePath);
            // Selects every XML part whose path contains xl/worksheets, so each sheet is read in
            // turn.
            IEnumerable<ZipArchiveEntry> smEntryTables = archive.Entries.Where(b => (b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml")));
            try
            {
                foreach (ZipArchiveEntry item in smEntryTables)
                {
                    var stream = item.Open();
                    XmlTextReader textReader = new XmlTextReader(stream);
                    textReader.XmlResolver = null;
                    XDocument xdoc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    XNamespace xnn = xdoc.Root.Name.Namespace;
                    // In SpreadsheetML a cell with no t attribute holds its value directly in v,
                    // so only those values are taken here. Cells with a t attribute are skipped in
                    // this pass.
                    IEnumerable<string> datarows = xdoc.Descendants(xnn + "v")
                        .Where(x => x.Parent.Attribute("t") == null)
                        .Select(s => Environment.NewLine + s.Value);

                    // Each value already starts with NewLine and Join adds another between values.
                    // Values "5" and "7" therefore become NewLine+"5"+NewLine+NewLine+"7".
                    string strdata = string.Join(Environment.NewLine,
                    datarows.ToArray()
                    .Select(p => p.ToString()));

                    ReadData(strdata, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    stream.Dispose();

                    textReader.Dispose();

                }
                // smEntryTables is a lazy query over the old archive, so it is rebuilt against the
                // reopened archive before use.
                archive.Dispose();
                archive = ZipFile.OpenRead(filePath);
                smEntryTables = archive.Entries.Where(b => b.FullName == loc);
                #region Default Parse
                // The part named by loc is read only when exactly one entry has that full name;
                // otherwise this text is skipped with no error. All of its t elements are
                // collected.
                if (smEntryTables.Count() == 1)
                {
                    var stream = smEntryTables.First().Open();

                    XmlTextReader textReader = new XmlTextReader(stream);
                    textReader.XmlResolver = null;


                    XDocument xdoc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    XNamespace xnn = xdoc.Root.Name.Namespace;
                    IEnumerable<string> datarows = xdoc.Descendants(xnn + "t")
                       .Select(s => Environment.NewLine + s.Value);

                    string strdata = string.Join(Environment.NewLine,
                    datarows.ToArray()
                    .Select(p => p.ToString()));
                    ReadData(strdata, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    #endregion
                    stream.Dispose();

                    textReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading marks the whole result as failed with the exception
                // message. Matches counted before the failure stay in iMatchCount.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            archive.Dispose();
        }
        /// <summary>
        /// Reads the single part named loc and collects the text of every p element in that part's
        /// root namespace. Each element's Value joins all text beneath it, so runs inside a
        /// paragraph come out as one string.
        /// </summary>
        private void ParseData(string filePath, string loc, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive archive = ZipFile.OpenRead(filePath);

            IEnumerable<ZipArchiveEntry> partEntries = archive.Entries.Where(b => b.FullName == loc);
            try
            {
                #region Default Parse
                // When no entry or more than one entry has the name loc, nothing is read and
                // ObjErrorDetails is left unchanged.
                if (partEntries.Count() == 1)
                {
                    var stream = partEntries.First().Open();

                    XmlTextReader textReader = new XmlTextReader(stream);
                    textReader.XmlResolver = null;

                    XDocument xdoc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    XNamespace xnn = xdoc.Root.Name.Namespace;
                    IEnumerable<string> datarows = xdoc.Descendants(xnn + "p")
                      .Select(s => Environment.NewLine + s.Value);
                    string strdata = string.Join(Environment.NewLine,
                    datarows.ToArray()
                    .Select(p => p.ToString()));
                    ReadData(strdata, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    #endregion
                    stream.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            archive.Dispose();
        }
        /// <summary>
        /// Reads the part named loc and collects every t element in its root namespace. Text split
        /// into several t runs yields separate lines, not joined words.
        /// </summary>
        private void ParseDataDocx(string filePath, string loc, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive archive = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> docEntry = archive.Entries.Where(b => b.FullName == loc);
            try
            {
                #region Default Parse
                if (docEntry.Count() == 1)
                {
                    var stream = docEntry.First().Open();

                    XmlTextReader textReader = new XmlTextReader(stream);
                    textReader.XmlResolver = null;

                    XDocument xdoc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    
                    XNamespace xnn = xdoc.Root.Name.Namespace;
                    IEnumerable<string> datarows = xdoc.Descendants(xnn + "t")
                        .Select(s => Environment.NewLine + s.Value);
                    string strdata = string.Join(Environment.NewLine,
                    datarows.ToArray()
                    .Select(p => p.ToString()));

                    ReadData(strdata, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);

                    #endregion
                    stream.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception ex) {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            archive.Dispose();
        }

        /// <summary>
        /// Reads the part named loc and collects the text of every p element in the fixed
        /// OpenDocument text namespace.
        /// </summary>
        private void ParseDataOds(string filePath, string loc, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {


            ZipArchive archive = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> odsEntry = archive.Entries.Where(b => b.FullName == loc);
            try
            {
                #region Default Parse
                if (odsEntry.Count() == 1)
                {
                    var stream = odsEntry.First().Open();

                    XmlTextReader textReader = new XmlTextReader(stream);
                    textReader.XmlResolver = null;

                    XDocument xdoc = XDocument.Load(textReader, LoadOptions.SetBaseUri);

                    // The namespace is fixed here, unlike the other parsers: in an OpenDocument
                    // content part the root element uses the office namespace while paragraphs use
                    // the text namespace, so the root namespace would not match them.
                    XNamespace xnn = @"urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                    IEnumerable<string> datarows = xdoc.Descendants(xnn + "p")
                      .Select(s => Environment.NewLine + s.Value);
                    string strdata = string.Join(Environment.NewLine,
                    datarows.ToArray()
                    .Select(p => p.ToString()));

                    ReadData(strdata, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);

                    #endregion
                    stream.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            archive.Dispose();

        }
        /// <summary>
        /// Reads each slide part and passes the text of its DrawingML t elements to ReadData one
        /// slide at a time. Here the archive is opened inside the try, so a file that cannot be
        /// opened sets ObjErrorDetails instead of throwing.
        /// </summary>
        public void ParsePPT(string strFileName, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            int i = 0;
           
         
            MemoryStream msNoOutput = new MemoryStream();
            ZipArchive archive = null;
           
            try
            {
                archive = ZipFile.OpenRead(strFileName);
                // Matches parts under ppt/slides ending in .xml. Layout and master parts live
                // under other folder names and are not matched.
                IEnumerable<ZipArchiveEntry> smEntrySlides = archive.Entries.Where(b => (b.FullName.Contains("ppt/slides") && b.FullName.EndsWith(".xml")));

                System.Text.StringBuilder strd = new System.Text.StringBuilder();


                foreach (ZipArchiveEntry item in smEntrySlides)
                {
                    i = i + 1;
                    var stream = item.Open();

                    XmlTextReader textReader = new XmlTextReader(stream);
                    textReader.XmlResolver = null;
                   
                   
                    XDocument xdoc = XDocument.Load(textReader,LoadOptions.SetBaseUri);
                    string rootValue = xdoc.Root.Value;

                    // Slide text sits in DrawingML t elements, whose namespace differs from the
                    // slide part's root, so it is named explicitly.
                    XNamespace xnn = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    IEnumerable<string> datarows = xdoc.Descendants(xnn + "t")
                      .Select(s => Environment.NewLine + s.Value);
                        string strdata = string.Join(Environment.NewLine,
                        datarows.ToArray()
                        .Select(p => p.ToString()));
                    ReadData(strdata, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);

                    stream.Dispose();
                    textReader.Dispose();
                }
                msNoOutput.Dispose();
                
                strd.Clear();
                strd = null;
                archive.Dispose();
            }
            catch (Exception ex)
            {
                // The archive is disposed here as well because the normal disposal inside the try
                // is skipped once an exception is thrown.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
                if (archive != null)
                    archive.Dispose();
            }
        }
        #endregion

        #region Function for Handling OCR

        /// <summary>
        /// Extracts the same spreadsheet text as the matching overload, but returns it instead of
        /// calling ReadData. Blocks are joined with a space, and text from images in the cells is
        /// added when OCR is enabled. On an exception it returns whatever text was gathered before
        /// the failure.
        /// </summary>
        private string ParseDataXl(FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string allData = "";
            string imgData = "";
            string filePath = objFileInfo.FullName;
            ZipArchive archive = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> smEntryTables = archive.Entries.Where(b => (b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml")));
            try
            {
                foreach (ZipArchiveEntry item in smEntryTables)
                {
                    var stream = item.Open();
                    XmlTextReader textReader = new XmlTextReader(stream);
                    textReader.XmlResolver = null;
                    XDocument xdoc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    XNamespace xnn = xdoc.Root.Name.Namespace;
                    IEnumerable<string> datarows = xdoc.Descendants(xnn + "v")
                        .Where(x => x.Parent.Attribute("t") == null)
                        .Select(s => Environment.NewLine + s.Value);

                    string strdata = string.Join(Environment.NewLine,
                    datarows.ToArray()
                    .Select(p => p.ToString()));

                    // Each sheet's block is added after a space, so sheets "A" and "B" give " A
                    // B".
                    allData = allData + " " + strdata;

                    stream.Dispose();

                    textReader.Dispose();

                }
                #region Default Parse
                archive.Dispose();
                archive = ZipFile.OpenRead(filePath);
                smEntryTables = archive.Entries.Where(b => b.FullName == loc);

                // As in the other overload, the part named loc is read only when exactly one entry
                // matches.
                if (smEntryTables.Count() == 1)
                {
                    var stream = smEntryTables.First().Open();

                    XmlTextReader textReader = new XmlTextReader(stream);
                    textReader.XmlResolver = null;


                    XDocument xdoc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    XNamespace xnn = xdoc.Root.Name.Namespace;
                    IEnumerable<string> datarows = xdoc.Descendants(xnn + "t")
                       .Select(s => Environment.NewLine + s.Value);

                    string strdata = string.Join(Environment.NewLine,
                    datarows.ToArray()
                    .Select(p => p.ToString()));
                    allData = allData + " " + strdata;
                    stream.Dispose();

                    textReader.Dispose();
                }


                #endregion

                #region OCR
                if (m_bOCREnable)
                {
                    // The extension test ignores case. The file is opened a second time, apart
                    // from the archive, and closed once the image streams have been returned.
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        List<Stream> lstImageStream = new List<Stream>();
                        using (FileStream objStream = System.IO.File.OpenRead(objFileInfo.FullName))
                        {
                            lstImageStream = ObjOCR.GetImageFromCells(objStream);
                            
                        }
                        imgData = ProcessImageFiles(lstImageStream);
                        lstImageStream = null;
                    }

                    // When ObjErrorDetails already reports failure at this point but some text was
                    // found, the message is replaced with one saying the file was only partly
                    // classified. bIsSuccess stays false.
                    if (!ObjErrorDetails.bIsSuccess && allData != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                // This line runs whether or not OCR is enabled. With no image text the result
                // simply ends with a NewLine.
                allData = allData + Environment.NewLine + imgData;
                #endregion
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            archive.Dispose();
            return allData;

        }

       

        #endregion
    }
}
