/*
 * Classifies one file as the body of a parallel loop. It checks the stop flag, whether the file
 * exists, its size and its extension, then asks the owner whether the file is new or modified.
 * Text is then extracted by file type (Office and ODF parsers, plain text, PDF, OCR of images, or
 * an IFilter) and fed to owner.ReadData, which fills iMatchCount. On success, tag XML from
 * PrepareTaggingString is written to alternate streams or Linux attributes, the file times are
 * restored and a record joins strInterimFileContent, which is flushed in batches. Failures go to
 * owner.FailedFiles or to a failure row, and the owner's lock objects guard shared state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using DDEngine;
using EPocalipse.IFilter;
using System.IO.Compression;
using System.Drawing;
using System.Data.SQLite;
using System.Xml.Linq;
using XMLManager;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        private sealed partial class FileScanTask
        {
            /// <summary>
            /// Runs once per file on a worker thread of the loop, and state is the loop's handle
            /// for Break and Stop. The method returns nothing: its results are rows added through
            /// owner.InsertRowInDataTable, entries in owner.FailedFiles, tag streams or attributes
            /// on the file, and text appended to strInterimFileContent.
            /// </summary>
            internal void ScanFile(FileInfo objFileInfo, ParallelLoopState state)
            {
                // An exception anywhere in the body is handled by the catch at the end. That catch
                // turns it into a FailedFiles entry on the first pass or a failure row on later
                // passes, so one bad file does not end the loop.
                try
                {
                    // These three are filled by PrepareTaggingString through ref.
                    // strTagLogicalPath is later written to the "lp_comp" stream, and
                    // lstKeywordsSIT is used to put spaces back into keywords in the XML.
                    string strTagLogicalPath = string.Empty;
                    List<string> lstKeywords = new List<string>();
                    List<string> lstKeywordsSIT = new List<string>();

                    // This is set only when the component type is "linux". It is the path passed
                    // to the SSH attribute calls, and it stays empty for other component types.
                    string strLinuxFileLogicalPath = "";
                    try
                    {
                        // The log write is serialised on Locker_FileLog so that lines from
                        // parallel files do not interleave. A logging failure is swallowed, so it
                        // never stops the scan.
                        lock (owner.Locker_FileLog)
                        {
                            owner.WriteErrorLog("Start File Name : " + objFileInfo.FullName, "", owner.m_LogFolderpath);
                        }
                    }
                    catch
                    {

                    }
                    // This runs when the owner has cleared m_bIsThreadRunning. The call does not
                    // return here, so the current file is still scanned after the loop has been
                    // asked to break.
                    if (owner.m_bIsThreadRunning == false)
                    {
                        // iLoopCount is shared across threads, so it is increased atomically.
                        System.Threading.Interlocked.Increment(ref owner.iLoopCount);
                        owner.ErrorString = "Last scan stopped before completion ";
                        owner.WriteErrorLog("Stop Working ! ", "", owner.m_LogFolderpath);
                        // Break lets iterations with lower indices finish. A later Stop on the
                        // same loop throws an InvalidOperationException whose text the outer catch
                        // filters out by message.
                        state.Break();
                        // The counter is shared by all threads that reach this point, so Stop is
                        // called once more than 10 of them have seen the cleared flag. For
                        // example, the 11th such call resets the counter to 0 and stops the loop.
                        if (owner.iLoopCount > 10)
                        {
                            owner.iLoopCount = 0;
                            state.Stop();
                        }
                       
                    }

                    // A file that vanished between listing and scanning gets one row under
                    // Locker_FailedFilesCount and no further processing.
                    if (!(System.IO.File.Exists(objFileInfo.FullName)))
                    {
                        lock (owner.Locker_FailedFilesCount)
                        {
                            if (FileServer == "")
                            {
                                FileServer = owner.m_FileServer;
                            }
                            // FileServer is always overwritten with owner.m_FileServer, so the empty
                            // check above has no effect on the result.
                            FileServer = owner.m_FileServer;
                            // The executing assembly's file name decides only which row code and
                            // wording are used. A name match gives "RC" with reclassify wording,
                            // and any other name gives "DS".
                            Assembly assembly = Assembly.GetExecutingAssembly();
                            try
                            {
                                // The value read here is not used. If reading it throws, the catch
                                // below records the access-denied wording instead of the not-found
                                // wording.
                                bool IsReadOnly = objFileInfo.IsReadOnly;
                                if (assembly.Location.EndsWith("SysazoDDCExt.exe"))
                                {
                                    owner.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Selected file could not be found.", DateTime.Now, "", FileServer, ProfileID);
                                }
                                else
                                {
                                    owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be found.", DateTime.Now, "", FileServer, ProfileID);
                                }
                            }
                            catch (Exception)
                            {
                                if (assembly.Location.EndsWith("SysazoDDCExt.exe"))
                                {
                                    owner.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, ProfileID);
                                }
                                else
                                {
                                    owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be access.", DateTime.Now, "", FileServer, ProfileID);
                                }
                            }
                        }

                        return;
                    }

                    // The size is added to the shared total for every file that exists, even if
                    // the file is skipped later, and the lock keeps concurrent additions to the
                    // double from being lost.
                    lock (owner.Locker_FileSizeCount)
                    {
                        // Dividing by 1024f keeps the fraction. For example, 52,428,800 bytes
                        // gives 50 MB, and 50 / 1024 ≈ 0.0488 is added to dScannedFileInGB.
                        double fileSizeInMB = (objFileInfo.Length / 1024f) / 1024f;
                        owner.dScannedFileInGB = owner.dScannedFileInGB + (fileSizeInMB / 1024);
                        // A .mht file over 80 MB is rejected with a "DS" row before any parsing.
                        // The return leaves the lock block, which releases the lock.
                        if (objFileInfo.Extension.Equals(".mht", StringComparison.OrdinalIgnoreCase))
                        {
                            if (fileSizeInMB > 80)
                            {
                                owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File too large to open.", DateTime.Now, "", FileServer, ProfileID);
                                return;
                            }
                        }
                    }

                    // NotSupportedFileExtention also grows while scanning when no IFilter exists
                    // for an extension, as the catch below shows. After the first such file, later
                    // files with that extension stop here with a "File type is not supported."
                    // row.
                    if (owner.NotSupportedFileExtention.Contains(objFileInfo.Extension))
                    {
                        lock (owner.Locker_FailedFilesCount)
                        {
                            if (FileServer == "")
                            {
                                FileServer = owner.m_FileServer;
                            }
                            FileServer = owner.m_FileServer;
                            owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File type is not supported.", DateTime.Now, "", FileServer, ProfileID);
                        }
                        return;
                    }

                    // The long-path prefix is removed first: "\\?\UNC\srv\share\a.txt" becomes
                    // "\\srv\share\a.txt". The share prefix is then swapped for the share's
                    // logical path.
                    if (owner.m_ComponentType == "linux")
                    {
                        strLinuxFileLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");

                        // The prefix match ignores case through ToLower. First takes the first
                        // matching entry in list order, not the longest prefix.
                        var Matches = owner.m_IFSAShareInfo.Where(share => strLinuxFileLogicalPath.ToLower().StartsWith(share.SharePath.ToLower()));
                        try
                        {
                            // If no share matches, First throws. The empty catch then leaves the
                            // UNC form in strLinuxFileLogicalPath.
                            string SharePath = Matches.First().SharePath;
                            string LogicalPath = Matches.First().LogicalPath;
                            int ind = strLinuxFileLogicalPath.IndexOf(SharePath, StringComparison.OrdinalIgnoreCase);
                            // Only the SharePath prefix is replaced by LogicalPath, and the rest
                            // of the path is kept character for character.
                            strLinuxFileLogicalPath = strLinuxFileLogicalPath.Remove(ind, SharePath.Length);
                            strLinuxFileLogicalPath = strLinuxFileLogicalPath.Insert(ind, LogicalPath);
                        }
                        catch
                        {

                        }

                        // A false result ends this file with no row and no tagging. The check
                        // receives the profile checksum as a string, bIsFirst, the SSH client and
                        // the mapped path.
                        if (!(owner.checkNewOrModifiedInLinux(ObjProfile, objFileInfo, ObjProfile.ProfileChecksum.ToString(), bIsFirst, FileServer, ProfileID, ObjSshClient, strLinuxFileLogicalPath)))
                            return;
                    }
                    else
                    {
                        // This is the same gate for non-Linux component types, without the SSH
                        // client or a mapped path.
                        if (!(owner.checkNewOrModified(ObjProfile, objFileInfo, ObjProfile.ProfileChecksum.ToString(), bIsFirst, FileServer, ProfileID)))
                            return;
                    }

                    // Both times are captured before any read or stream write touches the file, so
                    // that they can be put back after tagging.
                    DateTime dtModifiedTime = objFileInfo.LastWriteTime;
                    DateTime dtAccessTime = objFileInfo.LastAccessTime;

                    ErrorDetail objErrorDetail = new ErrorDetail();

                    // The array holds one counter for each entry of the three profile collections
                    // together. ReadData adds into it through ref, so several ReadData calls on
                    // the same file accumulate into one set of counts.
                    int[] iMatchCount = new int[IRegexProfileCollection.Count() + IStringProfileCollection.Count() + ICaseStringProfileCollection.Count()];
                    // These comparisons are exact and case-sensitive, so an upper-case ".DOCX"
                    // skips this branch and is handled by the IFilter branch further down.
                    if (objFileInfo.Extension == ".docx"
                        || objFileInfo.Extension == ".xlsx"
                        || objFileInfo.Extension == ".pptx"
                        || objFileInfo.Extension == ".odt"
                        || objFileInfo.Extension == ".ods"
                        || objFileInfo.Extension == ".odp"
                        || objFileInfo.Extension == ".pptm"
                        || objFileInfo.Extension == ".docm"
                        || objFileInfo.Extension == ".xlsm")
                    {
                        if (objFileInfo.Extension == ".docx" || objFileInfo.Extension == ".docm")
                        {
                            // A zero-length Word or PowerPoint file is not parsed. Its counts stay
                            // zero and objErrorDetail keeps its default state, so it goes on to
                            // the success or failure check as built. The spreadsheet and ODF
                            // branches have no such length test.
                            if (objFileInfo.Length > 0)
                            {
                                string strText = owner.ParseData(objFileInfo, "word/document.xml", ref objErrorDetail);
                                owner.ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                            }
                        }
                        else if (objFileInfo.Extension == ".xlsx" || objFileInfo.Extension == ".xlsm")
                        {
                            // For spreadsheets, only the shared-strings part is parsed.
                            string strText = owner.ParseDataXl(objFileInfo, "xl/sharedStrings.xml", ref objErrorDetail);
                            owner.ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                        }
                        else if (objFileInfo.Extension == ".pptx" || objFileInfo.Extension == ".pptm")
                        {
                            if (objFileInfo.Length > 0)
                            {
                                string strText = owner.ParsePPT(objFileInfo, ref objErrorDetail);
                                owner.ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                            }
                        }
                        else if (objFileInfo.Extension == ".ods" || objFileInfo.Extension == ".odp" || objFileInfo.Extension == ".odt")
                        {
                            // The three ODF types all read the same "content.xml" part.
                            string strText = owner.ParseDataOds(objFileInfo, "content.xml", ref objErrorDetail);
                            owner.ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                        }
                        else
                        {
                            if (!owner.m_bOCREnable)
                            {
                                owner.ParseData(objFileInfo.FullName, "content.xml", IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                            }
                        }
                    }
                    else if (objFileInfo.Extension == ".txt")
                    {
                        string strLineValue = "";


                        // Below the threshold, the whole file is read at once with
                        // Encoding.Default. Above it, the file is read line by line with the
                        // StreamReader's own default encoding.
                        if (objFileInfo.Length < 105730000)
                        {
                            // FileShare.ReadWrite lets the file be opened while another process
                            // holds it open for writing.
                            using (FileStream fs = System.IO.File.Open(objFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (BufferedStream bs = new BufferedStream(fs))
                            using (StreamReader sr = new StreamReader(bs, Encoding.Default))
                            {
                                strLineValue = sr.ReadToEnd();
                            }
                            owner.ReadData(strLineValue, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                        }
                        else
                        {
                            using (FileStream fs = System.IO.File.Open(objFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (BufferedStream bs = new BufferedStream(fs))
                            using (StreamReader sr = new StreamReader(bs))
                            {
                                string line;
                                while ((line = sr.ReadLine()) != null)
                                {
                                    // Lines are joined without a separator, so the line breaks of
                                    // the original text are not kept in what ReadData sees.
                                    strLineValue = strLineValue + line;

                                    // The remainder shorter than the threshold is passed
                                    // to ReadData after the loop ends.
                                    if (strLineValue.Length > 105730000)
                                    {
                                        owner.ReadData(strLineValue, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                                        strLineValue = "";                                    
                                    }
                                    
                                }
                                owner.ReadData(strLineValue, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                            }

                        }
                    }
                    else if (objFileInfo.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // strTextFromPDF and strErrorFromPDF are filled by GetTextFromPDF through
                        // ref. strocrContent stays empty unless OCR runs.
                        string strTextFromPDF = "";
                        string strErrorFromPDF = "";
                        string strocrContent = "";
                        // The whole PDF is loaded into memory as a byte array. m_bIsThreadRunning
                        // is passed as its value at the moment of the call.
                        owner.ObjScanPDF.GetTextFromPDF(System.IO.File.ReadAllBytes(objFileInfo.FullName), ref strTextFromPDF, ref strErrorFromPDF, owner.m_bIsThreadRunning);
                        // Any error text from the PDF reader marks the file as failed with a
                        // generic message. The OCR step below may soften this into partial
                        // success.
                        if (!string.IsNullOrEmpty(strErrorFromPDF))
                        {
                            objErrorDetail.bIsSuccess = false;
                            objErrorDetail.strErrorMessage = "File can not be processed";
                        }
                        // With OCR on, images inside the PDF are extracted and read by OCR when
                        // the extension is in OCRFileExtention, compared without regard to case.
                        if (owner.m_bOCREnable)
                        {
                            if (owner.OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                            {
                                List<System.IO.Stream> lstStrm = new List<System.IO.Stream>();

                                using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                {
                                    lstStrm = owner.ObjOCR.GetImageFromPDF(fs);
                                }
                                owner.WriteErrorLog("GetImageFromPDF : Total Image Count " + lstStrm.Count().ToString(), "", owner.m_LogFolderpath);
                                strocrContent = owner.ProcessImageFiles(lstStrm);
                                owner.WriteErrorLog(" PDF All Image file reading completed", "", owner.m_LogFolderpath);
                                lstStrm = null;
                            }
                            // Partial status needs some extracted text. For example, a reader
                            // error with text "abc" gets the partial message, which is then turned
                            // into success further down, while a reader error with no text stays a
                            // failure.
                            if (!objErrorDetail.bIsSuccess && strTextFromPDF != "")
                            {
                                objErrorDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                            }
                        }
                        // The OCR text is appended after a newline. When OCR did not run, only a
                        // newline is added to the PDF text.
                        strTextFromPDF = strTextFromPDF + Environment.NewLine + strocrContent;
                        owner.ReadData(strTextFromPDF, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                    }
                    else if (owner.ImageFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        // Image files go straight to OCR, and ImageFileExtention is matched
                        // without regard to case.
                        string strocrContent = "";

                        using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                        {
                            strocrContent = owner.ObjOCR.OCRTesseract(fs, ref objErrorDetail);
                        }
                        // If OCR from the stream returned nothing, it is tried again from the
                        // path. The fresh ErrorDetail keeps an error from the first attempt from
                        // affecting the second result.
                        if (string.IsNullOrEmpty(strocrContent))
                        {
                            objErrorDetail = new ErrorDetail();
                            strocrContent = owner.ObjOCR.OCRTesseract(objFileInfo.FullName, ref objErrorDetail);
                        }
                        owner.ReadData(strocrContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                    }
                    else
                    {
                        //Loading Text using IFilter
                        try
                        {
                            // All IFilter reads, OCR included, run under Locker_Tags. Only one
                            // file at a time is in this block, and it also waits on the
                            // tag-writing block below that uses the same lock.
                            lock (owner.Locker_Tags)
                            {
                                if (owner.m_bOCREnable)
                                {
                                    string strTextFromIFilter = "";
                                    string strocrContent = "";
                                    // FilterReader reads the file through the Windows IFilter
                                    // registered for its extension. When no filter is registered,
                                    // its exception text is what the catch below tests for.
                                    using (TextReader objFilterReader = new FilterReader(objFileInfo.FullName))
                                    {
                                        strTextFromIFilter = objFilterReader.ReadToEnd();
                                        objFilterReader.Close();
                                        objFilterReader.Dispose();
                                    }

                                    // Embedded images are extracted by a method chosen from the
                                    // extension, and any extension not listed uses
                                    // GetImageFromWords.
                                    if (owner.OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                                    {
                                        owner.WriteErrorLog("Get All Images From File   ", "", owner.m_LogFolderpath);
                                        List<System.IO.Stream> lstStrm = new List<System.IO.Stream>();
                                        if (objFileInfo.Extension.Equals(".doc", StringComparison.OrdinalIgnoreCase)
                                            || objFileInfo.Extension.Equals(".odg", StringComparison.OrdinalIgnoreCase)
                                            || objFileInfo.Extension.Equals(".ott", StringComparison.OrdinalIgnoreCase)
                                            || objFileInfo.Extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase)
                                            || objFileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                                        {
                                            using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                            {
                                                lstStrm = owner.ObjOCR.GetImageFromWords(fs);
                                            }
                                        }
                                        else if (objFileInfo.Extension.Equals(".ppt", StringComparison.OrdinalIgnoreCase))
                                        {
                                            using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                            {
                                                lstStrm = owner.ObjOCR.GetImageFromSlides(fs);
                                            }
                                        }
                                        else if (objFileInfo.Extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                                        {
                                            using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                            {
                                                lstStrm = owner.ObjOCR.GetImageFromCells(fs);
                                            }
                                        }
                                        else if (objFileInfo.Extension.Equals(".xps", StringComparison.OrdinalIgnoreCase))
                                        {
                                            using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                            {
                                                lstStrm = owner.ObjOCR.GetImageFromXps(fs);
                                            }

                                        }
                                        else
                                        {
                                            using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                            {
                                                lstStrm = owner.ObjOCR.GetImageFromWords(fs);
                                            }
                                        }
                                        owner.WriteErrorLog("All Image Count  " + lstStrm.Count().ToString(), "", owner.m_LogFolderpath);
                                        strocrContent = owner.ProcessImageFiles(lstStrm);
                                        owner.WriteErrorLog("All Image file reading completed", "", owner.m_LogFolderpath);
                                        lstStrm = null;
                                        // The partial message is set only when IFilter text was
                                        // extracted and objErrorDetail already shows a failure.
                                        if (!objErrorDetail.bIsSuccess && strTextFromIFilter != ""
                                            )
                                        {
                                            objErrorDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                                        }
                                    }
                                    strTextFromIFilter = strTextFromIFilter + Environment.NewLine + strocrContent;
                                    owner.ReadData(strTextFromIFilter, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                                }
                                else
                                {
                                    using (TextReader objFilterReader = new FilterReader(objFileInfo.FullName))
                                    {
                                        owner.ReadData(objFilterReader.ReadToEnd(), IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                                        objFilterReader.Close();
                                        objFilterReader.Dispose();
                                    }
                                }
                            }
                        }
                        catch(Exception exA)
                        {
                            // The outcome depends on the exception text. A missing IFilter
                            // switches to an OCR-only attempt, a file that is now gone ends the
                            // method, the "Unsupported file format: Unknown" text means partial
                            // content, and anything else stores the message as a failure.
                            if (exA.Message.Contains("No IFilter defined for"))
                            {
                                if (System.IO.File.Exists(objFileInfo.FullName))
                                {
                                    objErrorDetail.bIsSuccess = false;
                                    objErrorDetail.strErrorMessage = exA.Message;
                                    // Adding the extension here makes later files of the same type
                                    // stop at the NotSupportedFileExtention check near the top
                                    // without trying the IFilter again.
                                    owner.NotSupportedFileExtention.Add(objFileInfo.Extension);
                                    lock (owner.Locker_FailedFilesCount)
                                    {
                                        if (FileServer == "")
                                        {
                                            FileServer = owner.m_FileServer;
                                        }
                                        FileServer = owner.m_FileServer;
                                        // This inner test also needs a trailing space after "for".
                                        // A message that passed the outer test without that space
                                        // gets its raw exception text in the row.
                                        if (exA.Message.Contains("No IFilter defined for "))
                                        {
                                            owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File type is not supported.", DateTime.Now, "", FileServer, ProfileID);
                                        }
                                        else
                                        {
                                            owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, exA.Message, DateTime.Now, "", FileServer, ProfileID);
                                        }
                                    }

                                    // No text was extracted here, so strTextFromIFilter starts
                                    // empty and only OCR output is matched. bIsSuccess stays false
                                    // from above, so the file still falls into the failure branch
                                    // unless partial status is set later.
                                    lock (owner.Locker_Tags)
                                    {
                                        string strTextFromIFilter = "";
                                        string strocrContent = "";
                                        // With OCR off, nothing is read here. bIsSuccess stays
                                        // false, and the failure branch below skips messages
                                        // containing "No IFilter defined for", so the file gets
                                        // just the one row inserted above.
                                        if (owner.m_bOCREnable)
                                        {
                                            owner.WriteErrorLog("No Filter Define Get All Images From File   ", "", owner.m_LogFolderpath);
                                            // This is the same extraction by extension as the main
                                            // IFilter path, except that ".xps" has no branch of
                                            // its own and falls to GetImageFromWords.
                                            if (owner.OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                                            {
                                                List<System.IO.Stream> lstStrm = new List<System.IO.Stream>();
                                                if (objFileInfo.Extension.Equals(".doc", StringComparison.OrdinalIgnoreCase)
                                                    || objFileInfo.Extension.Equals(".odg", StringComparison.OrdinalIgnoreCase)
                                                    || objFileInfo.Extension.Equals(".ott", StringComparison.OrdinalIgnoreCase)
                                                    || objFileInfo.Extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase)
                                                    || objFileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                                    {
                                                        lstStrm = owner.ObjOCR.GetImageFromWords(fs);
                                                    }
                                                }
                                                else if (objFileInfo.Extension.Equals(".ppt", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                                    {
                                                        lstStrm = owner.ObjOCR.GetImageFromSlides(fs);
                                                    }
                                                }
                                                else if (objFileInfo.Extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                                    {
                                                        lstStrm = owner.ObjOCR.GetImageFromCells(fs);
                                                    }
                                                }
                                                else
                                                {
                                                    using (FileStream fs = System.IO.File.OpenRead(objFileInfo.FullName))
                                                    {
                                                        lstStrm = owner.ObjOCR.GetImageFromWords(fs);
                                                    }
                                                }
                                                owner.WriteErrorLog("No Filter Define All Image Count  " + lstStrm.Count().ToString(), "", owner.m_LogFolderpath);
                                                strocrContent = owner.ProcessImageFiles(lstStrm);
                                                owner.WriteErrorLog("No Filter Define All Image file reading completed", "", owner.m_LogFolderpath);
                                                lstStrm = null;
                                            }
                                            strTextFromIFilter = strTextFromIFilter + Environment.NewLine + strocrContent;
                                            owner.ReadData(strTextFromIFilter, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref objErrorDetail);
                                        }
                                        
                                    }
                                }
                                else
                                {
                                    // The file disappeared during extraction, so a "File not
                                    // found." row is recorded. The return skips the success and
                                    // failure handling below.
                                    objErrorDetail.bIsSuccess = false;
                                    objErrorDetail.strErrorMessage = "File not found " + objFileInfo.FullName;
                                    lock (owner.Locker_FailedFilesCount)
                                    {
                                        if (FileServer == "")
                                        {
                                            FileServer = owner.m_FileServer;
                                        }
                                        FileServer = owner.m_FileServer;
                                        owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File not found.", DateTime.Now, "", FileServer, ProfileID);
                                    }
                                    return;
                                }


                            }
                            else if (exA.Message == "Unsupported file format: Unknown")
                            {
                                // With OCR on, this partial message is turned into success below.
                                // With OCR off, the file fails and the row carries this same
                                // message.
                                objErrorDetail.bIsSuccess = false;
                                objErrorDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                            }
                            else
                            {
                                objErrorDetail.bIsSuccess = false;
                                objErrorDetail.strErrorMessage = exA.Message;
                            }
                        }

                    }
                    // Partial content counts as success only when OCR is enabled, and the check
                    // compares the exact message text.
                    if (owner.m_bOCREnable)
                    {
                        if (objErrorDetail.strErrorMessage == "One or more content failed, File is partially classified.")
                        {
                            objErrorDetail.bIsSuccess = true;
                        }
                    }
                    // The whole success path runs under Locker_Tags, because iLocalFileCount and
                    // strInterimFileContent are shared by the threads scanning for this task.
                    if (objErrorDetail.bIsSuccess)
                    {
                        lock (owner.Locker_Tags)
                        {
                            iLocalFileCount = iLocalFileCount + 1;
                            // The path used in the record header is mapped to a logical path for
                            // "windows", "linux" and "unix". Other component types, such as
                            // "wincluster", keep the UNC form.
                            string strFileLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                            if(owner.m_ComponentType == "windows")
                            {
                                var Matches = owner.m_IFSAShareInfo.Where(share => strFileLogicalPath.ToLower().StartsWith(share.SharePath.ToLower()));
                                try
                                {
                                    string SharePath = Matches.First().SharePath;
                                    string LogicalPath = Matches.First().LogicalPath;
                                    int ind = strFileLogicalPath.IndexOf(SharePath, StringComparison.OrdinalIgnoreCase);
                                    strFileLogicalPath = strFileLogicalPath.Remove(ind, SharePath.Length);
                                    strFileLogicalPath = strFileLogicalPath.Insert(ind, LogicalPath);
                                }
                                catch
                                {

                                }
                            }
                            else if (owner.m_ComponentType == "linux" || owner.m_ComponentType == "unix")
                            {
                                var Matches = owner.m_IFSAShareInfo.Where(share => strFileLogicalPath.ToLower().StartsWith(share.SharePath.ToLower()));
                                try
                                {
                                    string SharePath = Matches.First().SharePath;
                                    string LogicalPath = Matches.First().LogicalPath;
                                    int ind = strFileLogicalPath.IndexOf(SharePath, StringComparison.OrdinalIgnoreCase);
                                    strFileLogicalPath = strFileLogicalPath.Remove(ind, SharePath.Length);
                                    strFileLogicalPath = strFileLogicalPath.Insert(ind, LogicalPath);
                                }
                                catch
                                {

                                }
                            }
                            // A path that still begins with "?\UNC\" is turned into UNC form. For
                            // example, "?\UNC\srv\x" becomes "\\srv\x".
                            if (strFileLogicalPath.StartsWith("?"))
                            {
                                strFileLogicalPath = strFileLogicalPath.Replace("?\\UNC\\", "\\\\");
                            }

                            // The tag XML is built from the profile templates and the accumulated
                            // counts. The keyword lists and strTagLogicalPath are filled through
                            // ref for use below.
                            string strXmlTempData = owner.PrepareTaggingString(ObjProfile.Templates, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, iMatchCount, ref lstKeywords, ref strTagLogicalPath, ref lstKeywordsSIT);

                            // Tag XML shorter than 10 characters is treated as no match. The
                            // file's logical path is queued in m_DeleteRecord and any earlier
                            // markers are removed.
                            if(strXmlTempData.Length < 10)
                            {
                                strXmlTempData = "";

                                owner.m_DeleteRecord.Add(strFileLogicalPath);
                                // Only the exact type "linux" uses SSH attributes, so "unix" and
                                // all other types take the alternate-stream calls.
                                if (owner.m_ComponentType != "linux")
                                {
                                    // "lp_comp" is removed only when the current "lp_ddc" contains
                                    // "<mv>". That read has to happen before "lp_ddc" is deleted
                                    // on the next lines.
                                    if(PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc").Contains("<mv>"))
                                    {
                                        owner.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_comp");
                                    }
                                    owner.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_ddc");
                                    owner.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "pi");
                                    owner.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "DATE_SIZE");
                                    owner.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "ct");
                                }
                                else
                                {
                                    // This is the same removal through extended attributes over
                                    // SSH, using the Linux logical path computed near the top.
                                    if(owner.m_LinuxExtAttribute.GetAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_ddc").Contains("<mv>"))
                                    {
                                        owner.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_comp");
                                    }
                                    owner.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_ddc");
                                    owner.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "pi");
                                    owner.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "DATE_SIZE");
                                    owner.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "ct");
                                }
                            }
                            else
                            {
                                // The full XML is kept aside. The stream gets the version returned
                                // by removeTempTag, and the full version is restored after the
                                // writes for InsertFailedData and the interim record.
                                string strXmlFullTagData = strXmlTempData;
                                strXmlTempData = owner.removeTempTag(strXmlTempData);

                                // The modified time is written as month/day/year with a 24-hour
                                // hour:minute:second, every field two digits except the four-digit
                                // year.
                                string strModifiedDate = dtModifiedTime.ToString("MM") + "/" + dtModifiedTime.ToString("dd") + "/" + dtModifiedTime.ToString("yyyy") + " " +
                                               dtModifiedTime.ToString("HH") + ":" + dtModifiedTime.ToString("mm") + ":" + dtModifiedTime.ToString("ss");
                                // This joins the profile checksum, the modified time and the byte
                                // length. A 2048-byte file, for example, ends with
                                // "<SIZE>2048</SIZE>".
                                string strDate_Size = "<PCHK>" + ObjProfile.ProfileChecksum + "</PCHK><DATE>" + strModifiedDate + "</DATE><SIZE>" + objFileInfo.Length.ToString() + "</SIZE>";

                                DateTime dtCreatedDate = DateTime.Now;
                                string strCreatedDate = (dtCreatedDate.ToString("MM") + "/" + dtCreatedDate.ToString("dd") + "/" + dtCreatedDate.ToString("yyyy") + " " + dtCreatedDate.ToString("HH") + ":" + dtCreatedDate.ToString("mm") + ":" + dtCreatedDate.ToString("ss"));
                                
                                if (owner.m_ComponentType != "linux")
                                {
                                    // The five values are written as named alternate streams on
                                    // the file: the tag XML, ProfileID, the date and size string,
                                    // strTagLogicalPath and the creation stamp.
                                    owner.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "lp_ddc", strXmlTempData);
                                    owner.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "pi", ProfileID.ToString());
                                    owner.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "DATE_SIZE", strDate_Size);
                                    owner.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "lp_comp", strTagLogicalPath);
                                    strXmlTempData = strXmlFullTagData;
                                    owner.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "ct", strCreatedDate);
                                }
                                else
                                {
                                    owner.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_ddc", strXmlTempData);
                                    owner.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "pi", ProfileID.ToString());
                                    owner.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "DATE_SIZE", strDate_Size);
                                    owner.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_comp", strTagLogicalPath);
                                    strXmlTempData = strXmlFullTagData;
                                    owner.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "ct", strCreatedDate);
                                }
                                iMatchCount = new int[IRegexProfileCollection.Count()];
                                // The times captured before scanning are put back, since reading
                                // and writing the file and its streams can change them.
                                System.IO.File.SetLastWriteTime(objFileInfo.FullName, dtModifiedTime);
                                System.IO.File.SetLastAccessTime(objFileInfo.FullName, dtAccessTime);
                                // With OCR on, a partial file still gets a "DS" row with the
                                // partial message. The error is then cleared, so InsertFailedData
                                // sees a success.
                                if (owner.m_bOCREnable)
                                {
                                    if (objErrorDetail.strErrorMessage == "One or more content failed, File is partially classified.")
                                    {
                                        owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, objErrorDetail.strErrorMessage, DateTime.Now, "", FileServer, ProfileID);
                                    }
                                    objErrorDetail.bIsSuccess = true;
                                    objErrorDetail.strErrorMessage = "";
                                }
                                // The full tag XML and the final objErrorDetail are passed on,
                                // together with the owner's two tables by ref.
                                owner.InsertFailedData(objFileInfo, strXmlTempData, bIsFirst, ref owner.m_TempFailedDT, ref owner.m_CopyDataTable, objErrorDetail);

                                // The format is year_month_day_hour_minute_second_designator. "tt"
                                // adds the culture's AM/PM text even though the hour is 24-hour.
                                string strLastParsedTimeModified = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtCreatedDate.ToString("yyyy"), dtCreatedDate.ToString("MM"), dtCreatedDate.ToString("dd"), dtCreatedDate.ToString("HH"), dtCreatedDate.ToString("mm"), dtCreatedDate.ToString("ss"), dtCreatedDate.ToString("tt"));
                                DateTime dtLastAccessTime = dtAccessTime;
                                // The access time and the write time are both local time. The
                                // later of the two is used as the last access time in the
                                // header.
                                DateTime dtLastWriteTime = System.IO.File.GetLastWriteTime(objFileInfo.FullName);
                                if (DateTime.Compare(dtLastAccessTime, dtLastWriteTime) < 0)
                                {
                                    dtLastAccessTime = dtLastWriteTime;
                                }
                                // The write time was read after it was restored above, so it is
                                // the captured modified time as the file system stores it.
                                string strData_LastAccessTime = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtLastAccessTime.ToString("yyyy"), dtLastAccessTime.ToString("MM"), dtLastAccessTime.ToString("dd"), dtLastAccessTime.ToString("HH"), dtLastAccessTime.ToString("mm"), dtLastAccessTime.ToString("ss"), dtLastAccessTime.ToString("tt"));
                                String strHeaderstr = string.Format("<ps><fp>{0}</fp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr>", strFileLogicalPath, strLastParsedTimeModified, strData_LastAccessTime, FileServer, ProfileID);

                                // Spaces are put back into keywords that appear as whole element
                                // content. For example, if "Tax Id" is in the list, ">TaxId<"
                                // becomes ">Tax Id<".
                                for (int ikey = 0; ikey < lstKeywordsSIT.Count(); ikey++)
                                {
                                    var strKeywordNoSpaces = lstKeywordsSIT[ikey].Replace(" ", "");
                                    strXmlTempData = strXmlTempData.Replace(">" + strKeywordNoSpaces + "<", ">" + lstKeywordsSIT[ikey] + "<");
                                }

                                // Every "<ps>" in the XML is replaced by the header, which itself
                                // opens with "<ps>". Each file then adds one line to the interim
                                // buffer.
                                strXmlTempData = strXmlTempData.Replace("<ps>", strHeaderstr);
                                strInterimFileContent = strInterimFileContent + strXmlTempData + Environment.NewLine;
                            }

                            // The counter is increased for every successful file, including
                            // untagged ones, so a flush happens on the 11th file with OCR on and
                            // on the 101st with OCR off. A remainder smaller than that stays in
                            // strInterimFileContent after this method returns.
                            if (owner.m_bOCREnable)
                            {
                                if (iLocalFileCount != 0 && iLocalFileCount > 10)
                                {
                                    owner.WriteErrorLog("Insert Data in Waiting List (GetSensitive) : ", "", owner.m_LogFolderpath);
                                    iLocalFileCount = 0;
                                    // The buffered records are handed to CommitToFile with the
                                    // owner's extension and profile name, and the buffer and
                                    // counter start over.
                                    SqlHelper.CommitToFile(strInterimFileContent, owner.m_Extension, owner.m_ProfileName);
                                    strInterimFileContent = string.Empty;
                                    // After a certain number of files, do a garbage collect
                                    System.GC.Collect();
                                    System.GC.WaitForPendingFinalizers();
                                    
                                    // DeleteInsensitiveFile is called after each flush, while
                                    // Locker_Tags is still held.
                                    owner.DeleteInsensitiveFile();
                                }
                            }
                            else
                            {
                                if (iLocalFileCount != 0 && iLocalFileCount > 100)
                                {
                                    owner.WriteErrorLog("Insert Data in Waiting List(GetSensitive 1) : ", "", owner.m_LogFolderpath);
                                    iLocalFileCount = 0;
                                    SqlHelper.CommitToFile(strInterimFileContent, owner.m_Extension, owner.m_ProfileName);
                                    strInterimFileContent = string.Empty;
                                    // After a certain number of files, do a garbage collect
                                    System.GC.Collect();
                                    System.GC.WaitForPendingFinalizers();
                                    owner.DeleteInsensitiveFile();
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing-IFilter file already got its row in the catch above, so it is
                        // not recorded again here.
                        if(!objErrorDetail.strErrorMessage.Contains("No IFilter defined for"))
                        {
                            // On the first pass, a failed file is added once to FailedFiles. On
                            // later passes, it gets a "DS" row instead.
                            if (bIsFirst)
                            {
                                lock (owner.Locker_FailedFilesCount)
                                {
                                    if (!owner.FailedFiles.Contains(objFileInfo))
                                    {
                                        owner.FailedFiles.Add(objFileInfo);
                                    }
                                }
                            }
                            else
                            {
                                lock (owner.Locker_FailedFilesCount)
                                {
                                    string strLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");

                                    // The server name is taken as the third segment, so
                                    // "\\srv\share\f" gives "srv"; a path of fewer segments keeps
                                    // the scan's FileServer.
                                    if (strLogicalPath.Split('\\').Count() > 2)
                                    {
                                        FileServer = strLogicalPath.Split('\\')[2];
                                    }
                                    // Encoding failures are recorded with a generic message rather
                                    // than the exception text.
                                    if (objErrorDetail.strErrorMessage.StartsWith("Invalid character in the given encoding"))
                                    {
                                        objErrorDetail.strErrorMessage = "File is failed to be classified.";
                                    }
                                    owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, objErrorDetail.strErrorMessage, DateTime.Now, "", FileServer, ProfileID);
                                }
                            }
                        }
                    }
                    // This end marker is logged only when the body runs to its end, not after an
                    // early return or an exception.
                    owner.WriteErrorLog("End File Name : " + objFileInfo.FullName + Environment.NewLine, "", owner.m_LogFolderpath);
                }
                catch (Exception ex)
                {
                    // The InvalidOperationException thrown by Stop after Break is ignored, and any
                    // other exception is recorded like the failure branch above.
                    if (!ex.Message.Contains("Stop was called after Break was called"))
                    {
                        // This is the same first-pass and later-pass split as in the failure
                        // branch, except that later passes may use "RC" rows.
                        if (bIsFirst)
                        {
                            lock (owner.Locker_FailedFilesCount)
                            {

                                if (!owner.FailedFiles.Contains(objFileInfo))
                                {
                                    owner.FailedFiles.Add(objFileInfo);
                                }
                            }
                        }
                        else
                        {
                            lock (owner.Locker_FailedFilesCount)
                            {
                                string strLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                                if (strLogicalPath.Split('\\').Count() > 2)
                                {
                                    FileServer = strLogicalPath.Split('\\')[2];
                                }
                                // With the ".rdc" extension setting, rows use "RC" with reclassify
                                // wording and the mapped logical path. The type "wincluster" keeps
                                // the full path instead.
                                if (owner.m_Extension == ".rdc")
                                {
                                    // This is the same prefix mapping as above. If no share
                                    // matches, the UNC form is used.
                                    var strMappedLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                                    var Matches = owner.m_IFSAShareInfo.Where(share => strMappedLogicalPath.ToLower().StartsWith(share.SharePath.ToLower()));

                                    try
                                    {
                                        string SharePath = Matches.First().SharePath;
                                        string LogicalPath = Matches.First().LogicalPath;
                                        int ind = strMappedLogicalPath.IndexOf(SharePath, StringComparison.OrdinalIgnoreCase);
                                        strMappedLogicalPath = strMappedLogicalPath.Remove(ind, SharePath.Length);
                                        strMappedLogicalPath = strMappedLogicalPath.Insert(ind, LogicalPath);
                                    }
                                    catch
                                    {

                                    }
                                    // Access errors are recorded with a fixed wording, and other
                                    // errors add the exception text after the reclassify prefix.
                                    if (ex.Message.Contains("Access to the path "))
                                    {
                                        if (owner.m_ComponentType == "wincluster")
                                        {
                                            owner.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, ProfileID);
                                        }
                                        else
                                        {
                                            owner.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strMappedLogicalPath, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, ProfileID);
                                        }
                                    }
                                    else
                                    {
                                        if (owner.m_ComponentType == "wincluster")
                                        {
                                            owner.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. " + ex.Message, DateTime.Now, "", FileServer, ProfileID);
                                        }
                                        else
                                        {
                                            owner.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strMappedLogicalPath, "Could not reclassify file. " + ex.Message, DateTime.Now, "", FileServer, ProfileID);
                                        }
                                    }
                                }
                                else
                                {
                                    // On the non-".rdc" path, access errors get a fixed "DS"
                                    // message, and other exceptions record their own message.
                                    if(ex.Message.Contains("Access to the path"))
                                    {
                                        owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Access to the path is denied.", DateTime.Now, "", FileServer, ProfileID);
                                    }
                                    else
                                    {
                                        owner.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileID);
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }
    }
}
