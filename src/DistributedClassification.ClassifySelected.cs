/*
 * Runs one classification pass over a given list of files under one profile. It reads the
 * profile's OCR, file-mask and pattern settings, prepares the central SQL Server database and a
 * SQLite database named after the profile, and impersonates the dataset account for network
 * access. It then passes the filtered files to GetSensitive, or to GetSensitiveFolder in folder
 * mode. SQLite work runs inside one transaction, opened before scanning and committed near the
 * end. Rows reach SQL Server either through a background thread or through
 * InsertDataSQLiteToMainDB calls, and impersonation is undone on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace DistributionServer
{
   public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Returns true unless the connection step fails or an exception reaches the outer catch;
        /// in both false cases the reason is added as a failed row. When the connection step fails,
        /// scanning is skipped, but the retry, flush, commit and disposal steps below still run.
        /// allFiles is enumerated several times (Count, FirstOrDefault, then the filtering loop),
        /// so it should yield the same files on each pass. ProfileID is stored in m_nProfileId and
        /// written into failed rows.
        /// </summary>
        public bool ClassifySelected(IEnumerable<FileInfo> allFiles, XMLManager.Profile ObjProfile, int ProfileID = 0)
        {
            bool bReturn = true;
            // Declared outside the try so the finally block can undo impersonation whether the run
            // ends normally or by an exception.
            WindowsImpersonationContext impersonationContext = null;
            // Kept outside the try so the catch block can hand the transfer thread to
            // CloseAfterFailedRun.
            Thread tSQLiteToMainDB = null;
            try
            {

                // This method only switches the OCR flag on; it does not clear it when OCREnabled
                // is anything other than 1.
                if (ObjProfile.FileMask.OCREnabled == 1)
                {
                    m_bOCREnable = true;
                }
                #region Write parameters to log file
                WriteParameters(ObjProfile);
                #endregion
                m_nProfileId = ProfileID;

                #region Fill Extentions
                // Both fill methods must run before the AddRange calls, because
                // OCRImageFileExtention is the union of the two lists and later decides which
                // files go to the single-threaded OCR pass.
                FillImageExtention();
                FillOCRExtention();
                OCRImageFileExtention.AddRange(OCRFileExtention);
                OCRImageFileExtention.AddRange(ImageFileExtention);
                if (ObjProfile.Dataset.Component != null)
                {
                    // Lower-cased so the later comparisons with "netapp", "unix" and "linux" do
                    // not depend on the profile's casing; with no Component set, m_ComponentType
                    // keeps whatever value it already had.
                    m_ComponentType = ObjProfile.Dataset.Component.ToLower();
                }
                #endregion

                #region Get FSA Server Name and shareName
                string strServerName = "";
                string strShareName = "";
                // Server and share come from the first file only: "\\srv\share\dir\a.txt" gives
                // strServerName "srv" and strShareName "\\srv\share". With no files or a local
                // path, both stay empty and the connection step below works with empty names.
                if (allFiles.Count() > 0)
                {
                    string strSFilePath = allFiles.FirstOrDefault().FullName;
                    if (strSFilePath.StartsWith(@"\\"))
                    {
                        string[] arrPaths = strSFilePath.TrimStart('\\').Split('\\');
                        if (arrPaths.Count() > 1)
                        {
                            strServerName = arrPaths[0];
                            strShareName = @"\\" + arrPaths[0] + @"\" + arrPaths[1];
                        }
                    }
                }

                #endregion

                #region Get Dllfolder
                // The assembly's folder is the base for the SQLite subfolder and for the default
                // Logs folder.
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                m_DllFolderPath = System.IO.Path.GetDirectoryName(executingAssembly.Location);
                #endregion
                // A new map is created on every call, so entries from an earlier run on the same
                // instance do not carry over.
                UNCToLogicalPath = new Dictionary<string, string>();

                #region Intialize variable to filter files
                List<string> IncludeFileExtention = new List<string>();
                List<string> ExcludeFileExtention = new List<string>();
                List<string> IncludeWildCard = new List<string>();
                List<string> ExcludeWildCard = new List<string>();
                string WildCardString = "&?[]!-#*%";

                List<XMLManager.Pattern> pattern = new List<XMLManager.Pattern>();
                List<XMLManager.Pattern> dictionaryPattern = new List<XMLManager.Pattern>();
                List<XMLManager.Pattern> exactDataPattern = new List<XMLManager.Pattern>();
                // Used when the profile gives no limit; a non-zero FileSizeLimit replaces it
                // further down.
                ulong nFileSizeLimit = 99999999999999;
                List<string> fileCrawingExcludeList = new List<string>();
                fileCrawingExcludeList.Add(".db");
                fileCrawingExcludeList.Add(".tmp");
                #endregion

                m_ProfileName = ObjProfile.Name;
                m_ObjProfile = ObjProfile;

                try
                {
                    WriteErrorLog("ReClassification Start : ", "", m_LogFolderpath);
                    WriteErrorLog("OCR Enable : " + m_bOCREnable.ToString(), "", m_LogFolderpath);
                    WriteErrorLog("Component Type : " + m_ComponentType, "", m_LogFolderpath);

                    CreateColumnInFailedDataTable();
                    // All three checks must pass for m_bIsMainSQLRunning to be true.
                    // CreateDestinationDB runs even when reading the database info failed.
                    bool bIsDBInfoOK = ReadDBInfo(ObjProfile);

                    CreateDestinationDB();

                    bool isConectionOK = MakeSQLConnection(m_DBInfo);
                    bool bIsTableExist = CheckErrorTableExistance();

                    if (bIsDBInfoOK && isConectionOK && bIsTableExist)
                    {
                        m_bIsMainSQLRunning = true;
                    }
                    else
                    {
                        m_bIsMainSQLRunning = false;
                    }
                    WriteErrorLog("MainSQLRunning : " + m_bIsMainSQLRunning.ToString(), "", m_LogFolderpath);

                    // The SQLite database lives in a SQLite subfolder next to the assembly and is
                    // created with the profile name passed in.
                    string strDBFolder = m_DllFolderPath + @"\SQLite";
                    if (!Directory.Exists(strDBFolder))
                    {
                        Directory.CreateDirectory(strDBFolder);
                    }

                    ErrorDetail objErrorDetail = new ErrorDetail();
                    WriteErrorLog("Enter CreateDataBase : " + m_bIsMainSQLRunning.ToString(), "", m_LogFolderpath);
                    ObjSQLiteHelper.CreateDataBase(strDBFolder, ObjProfile.Name, ref objErrorDetail);
                    WriteErrorLog("Exist CreateDataBase : " + m_bIsMainSQLRunning.ToString(), "", m_LogFolderpath);

                    // Insert Server Details

                    try
                    {
                        // Each share's server is recorded once in ServerDetails: the T-SQL creates
                        // the table on first use and skips servers already present, and a null
                        // server is stored as an empty string. The connection is opened only if it
                        // was closed and is closed again afterwards, so it is left as it was
                        // found. The first exception ends the loop, so later shares are not
                        // recorded, and the exception is only logged.
                        for (int i = 0; i < ObjProfile.Dataset.Sharefolders.Count(); i++)
                        {
                            using (SqlCommand cmd = new SqlCommand("", m_SqlConnection))
                            {
                                cmd.CommandText = @"If Not Exists (select name from sys.tables where name = 'ServerDetails')
                                            begin
                                            CREATE TABLE[dbo].[ServerDetails](
                                            [FileServer] NVARCHAR(450) NOT NULL
                                            )
                                            end
                                            If Not Exists(Select [FileServer] from ServerDetails where [FileServer]=@FileServer)
                                            begin
                                            Insert INto ServerDetails ([FileServer]) Values(@FileServer)
                                            end";
                                cmd.Parameters.AddWithValue("@FileServer", ObjProfile.Dataset.Sharefolders[i].Server ?? string.Empty);
                                bool bCloseConnection = false;
                                if (m_SqlConnection.State != ConnectionState.Open)
                                {
                                    m_SqlConnection.Open();
                                    bCloseConnection = true;
                                }
                                cmd.ExecuteNonQuery();
                                if (bCloseConnection)
                                {
                                    m_SqlConnection.Close();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("ServerDetails : " + ex.Message, "", m_LogFolderpath);
                    }

                    // An initial SQLite-to-SQL Server copy runs here only when the SQLite database
                    // was created without error, the background transfer is not in use and the
                    // central database checks passed.
                    if (objErrorDetail.bIsSuccess && !m_bSQLiteToMainDB && m_bIsMainSQLRunning)
                    {
                        InsertDataSQLiteToMainDB(0, 1000);
                    }
                }
                catch (Exception ex) { WriteErrorLog("Central DB Setup : " + ex.Message, "", m_LogFolderpath); }

                // Opened before any scanning and committed near the end; on an exception, the rest
                // is left to CloseAfterFailedRun.
                ObjSQLiteHelper.BeginTransaction();
                if (m_bSQLiteToMainDB)
                {
                    // With m_bSQLiteToMainDB set, SQLiteToMainDB runs on its own thread during the
                    // scan; after the retry pass it is aborted if it is still alive.
                    tSQLiteToMainDB = new Thread(SQLiteToMainDB);
                    tSQLiteToMainDB.Start();
                    WriteErrorLog("tSQLiteToMainDB : " + tSQLiteToMainDB.IsBackground.ToString(), "", m_LogFolderpath);
                    WriteErrorLog("tSQLiteToMainDB.Start() : ", "", m_LogFolderpath);
                    tSQLiteToMainDB.IsBackground = true;
                }


                if (ObjProfile.FileMask.FileSizeLimit != 0)
                {
                    // The profile limit is multiplied by 1024, so 500 becomes 512000, the value
                    // logged below.
                    nFileSizeLimit = (ulong)(ObjProfile.FileMask.FileSizeLimit * 1024);
                }
                // Like the OCR flag, bIsGetAllCount is only set here, never cleared.
                if (ObjProfile.ShowRegexCount == 1)
                {
                    bIsGetAllCount = true;
                }
                // If no log folder was configured, a Logs folder beside the assembly is used and
                // is created if missing.
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + @"\Logs";
                }


                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                WriteErrorLog("File Size in Byte : " + nFileSizeLimit.ToString(), "", m_LogFolderpath);

                // Mode is compared exactly and with case; any value other than these two leaves
                // the mask lists empty, and every file is selected further down.
                if (ObjProfile.FileMask.Mode == "Include Selected")
                {
                    #region Get Include extention and Wild card
                    IncludeWildCard = ObjProfile.FileMask.Masks.FileTypes.FindAll(delegate (string x)
                    {
                        // IndexOfAny starts at index 1, so the first character is ignored: "*.txt"
                        // is not a wildcard mask, while "*.d?c" is, because its '?' sits at index
                        // 3.
                        return x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1;
                    }
                        );

                    // Each mask is put into ".ext" form to match FileInfo.Extension: "*.pdf" loses
                    // its leading '*' to give ".pdf", ".pdf" is kept as it is, and "pdf" gains a
                    // dot.
                    for (int i = 0; i < ObjProfile.FileMask.Masks.FileTypes.Count(); i++)
                    {
                        if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("*."))
                        {
                            IncludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[i].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("."))
                        {
                            IncludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                        else
                        {
                            IncludeFileExtention.Add("." + ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                    }
                    // The wildcard masks, in the same ".ext" form, are taken out again, so ".d?c"
                    // built from "*.d?c" is matched only as a wildcard.
                    IncludeFileExtention = IncludeFileExtention.Except(IncludeWildCard.Select(ToExtensionForm)).ToList();
                    #endregion
                }
                else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                {
                    #region Get Extetion with Wildcard from exclude extention
                    // Same split as for the include list: masks with a wildcard character after
                    // the first position go to ExcludeWildCard, and the rest become ".ext"
                    // entries.
                    ExcludeWildCard = ObjProfile.FileMask.Masks.FileTypes.FindAll(delegate (string x)
                    {
                        return x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1;
                    }
                        );

                    for (int i = 0; i < ObjProfile.FileMask.Masks.FileTypes.Count(); i++)
                    {
                        if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("*."))
                        {
                            ExcludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[i].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("."))
                        {
                            ExcludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                        else
                        {
                            ExcludeFileExtention.Add("." + ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                    }
                    ExcludeFileExtention = ExcludeFileExtention.Except(ExcludeWildCard.Select(ToExtensionForm)).ToList();
                    #endregion
                }

                List<string> PatternNameList = new List<string>();
                CommonTask ObjCommonTask = new CommonTask();
                Connection ObjConnection = new Connection();
                // The same key and IV bytes are passed to every DecryptStringFromBytes_Aes call
                // below.
                byte[] KeyBytes = System.Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
                byte[] IVBytes = System.Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

                #region Template Patterens
                // Builds mappedList and sorts each pattern into pattern, exactDataPattern or
                // dictionaryPattern by its Type. PatternNameList works by name: a name met again,
                // in the same or a later template, is still listed for that template, but its
                // pattern object is not decrypted, rewritten or added again. The profile's pattern
                // objects are changed in place, so afterwards SearchFor holds the decrypted,
                // rewritten text.
                if (ObjProfile.Templates != null)
                {
                    for (int i = 0; i < ObjProfile.Templates.TemplateList.Count(); i++)
                    {
                        //for Mapped Template and corresponding Patterns
                        TempVsPattern objTempVsPattern = new TempVsPattern();
                        objTempVsPattern.Temp = ObjProfile.Templates.TemplateList[i].Name;
                        objTempVsPattern.Pattern = new List<string>();

                        if (ObjProfile.Templates.TemplateList[i].Tags != null)
                        {
                            for (int j = 0; j < ObjProfile.Templates.TemplateList[i].Tags.TagList.Count(); j++)
                            {
                                if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns != null)
                                {
                                    for (int k = 0; k < ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList.Count(); k++)
                                    {
                                        if (!objTempVsPattern.Pattern.Contains(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Name))
                                        {
                                            objTempVsPattern.Pattern.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Name);
                                        }
                                        if (!PatternNameList.Contains(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Name))
                                        {
                                            byte[] serchfortemp = null;
                                            PatternNameList.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Name);
                                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Regular Expression")
                                            {
                                                if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchType == "Default")
                                                {
                                                    try
                                                    {
                                                        // Only "Default" patterns are decoded from Base64
                                                        // and decrypted; if either step throws, the
                                                        // exception is swallowed and SearchFor is used as
                                                        // given.
                                                        serchfortemp = System.Convert.FromBase64String(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor);
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(serchfortemp, KeyBytes, IVBytes);
                                                    }
                                                    catch { }
                                                }
                                                // A regular expression with no SearchFor is left out
                                                // of pattern, although its name is already in
                                                // PatternNameList.
                                                if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor != null)
                                                {
                                                    // A leading '^' or '$' becomes a word boundary:
                                                    // "^\d{4}" becomes "\d{4}" and then "\b\d{4}".
                                                    // TrimStart removes every repeat of the character,
                                                    // and '^' is trimmed before '$'.
                                                    if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.StartsWith("^") || ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.StartsWith("$"))
                                                    {
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.TrimStart('^');
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.TrimStart('$');
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor;
                                                    }
                                                    // The end of the pattern is handled the same way:
                                                    // "\d{3}-\d{4}$" becomes "\d{3}-\d{4}\b".
                                                    if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.EndsWith("^") || ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.EndsWith("$"))
                                                    {
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.TrimEnd('^');
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.TrimEnd('$');
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor + @"\b";
                                                    }
                                                    pattern.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k]);
                                                }
                                            }
                                            else if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Case Sensitive String")
                                            {
                                                if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchType == "Default")
                                                {
                                                    try
                                                    {
                                                        serchfortemp = System.Convert.FromBase64String(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor);
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(serchfortemp, KeyBytes, IVBytes);
                                                    }
                                                    catch { }
                                                }
                                                // Case-sensitive strings get word boundaries on both
                                                // sides, so "ABC" becomes "\bABC\b" and goes to
                                                // exactDataPattern.
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor + @"\b";
                                                exactDataPattern.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k]);
                                            }
                                            else
                                            {
                                                if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchType == "Default")
                                                {
                                                    try
                                                    {
                                                        serchfortemp = System.Convert.FromBase64String(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor);
                                                        ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(serchfortemp, KeyBytes, IVBytes);
                                                    }
                                                    catch { }
                                                }
                                                // Every other Type gets the same boundaries on both
                                                // sides and goes to dictionaryPattern.
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor + @"\b";
                                                dictionaryPattern.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // One entry is appended for each template, even one with no tags;
                        // mappedList is a field and is not cleared here.
                        mappedList.Add(objTempVsPattern);
                    }
                }

                #endregion

                string strPwd = "";

                // Whether DecryptString throws, with any message, or returns only whitespace,
                // strPwd ends up as the stored password unchanged.
                try
                {
                    strPwd = SysazoEncryption.DecryptString(ObjProfile.Dataset.Password);
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("Could not find any recognizable digits."))
                    {
                        strPwd = ObjProfile.Dataset.Password;
                    }
                }

                if (strPwd.Trim() == "")
                {
                    strPwd = ObjProfile.Dataset.Password;
                }

                for (int sharecount = 0; sharecount < ObjProfile.Dataset.Sharefolders.Count(); sharecount++)
                {
                    #region Get For Netapp

                    // For NetApp, a server given by name is replaced by what GetIPorHost returns,
                    // both in Server and inside FolderPath, using a Replace that respects case.
                    // The profile itself is changed, so the steps below see the new value.
                    if (m_ComponentType == "netapp")
                    {
                        ErrorDetail objErrorDetail = new ErrorDetail();
                        if (!ObjConnection.bIsIPAddress(ObjProfile.Dataset.Sharefolders[sharecount].Server, ref objErrorDetail))
                        {
                            string strIPorHost = ObjConnection.GetIPorHost(ObjProfile.Dataset.Sharefolders[sharecount].Server, ref objErrorDetail);
                            ObjProfile.Dataset.Sharefolders[sharecount].FolderPath = ObjProfile.Dataset.Sharefolders[sharecount].FolderPath.Replace(ObjProfile.Dataset.Sharefolders[sharecount].Server, strIPorHost);
                            ObjProfile.Dataset.Sharefolders[sharecount].Server = strIPorHost;
                        }
                    }

                    #endregion

                    FSAShareInfo ObjFSAShareInfo = new FSAShareInfo();
                    ObjFSAShareInfo.DomainNameWithUserName = ObjProfile.Dataset.Username;
                    ObjFSAShareInfo.Password = strPwd;
                    m_FileServer = ObjProfile.Dataset.Sharefolders[sharecount].Server;
                    m_FileServer = strServerName;

                    if ((m_ComponentType == "unix" || m_ComponentType == "linux"))
                    {
                        // The temporary connection and the cluster path both use the current
                        // share's server.
                        MakeTempConnection(ObjProfile.Dataset.Sharefolders[sharecount].Server, ObjProfile.Dataset.Username, strPwd);
                        GetClusterSharePath(ObjProfile.Dataset.Sharefolders[sharecount].Server);
                    }

                    // Unix and Linux shares use the folder path as given; the other two branches
                    // resolve a logical path with the dataset credentials.
                    if (m_ComponentType == "unix" || m_ComponentType == "linux")
                    {
                        ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePathInLinuxAndUnix(ObjProfile.Dataset.Sharefolders[sharecount].FolderPath);
                        ObjFSAShareInfo.SharePath = ObjProfile.Dataset.Sharefolders[sharecount].FolderPath;
                    }
                    else if (ObjProfile.Dataset.Sharefolders[sharecount].FolderPath.StartsWith(@"\\"))  // When Full path (UNC) is Given
                    {
                        ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePath(ObjProfile.Dataset.Sharefolders[sharecount].FolderPath, ObjProfile.Dataset.Username, strPwd);
                        ObjFSAShareInfo.SharePath = ObjProfile.Dataset.Sharefolders[sharecount].FolderPath;
                    }
                    else // When Only Folder name is give
                    {
                        // A bare folder name is joined to the server: server "fs01" with folder
                        // "Finance" gives "\\fs01\Finance".
                        ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePath(@"\\" + ObjProfile.Dataset.Sharefolders[sharecount].Server + @"\" + ObjProfile.Dataset.Sharefolders[sharecount].FolderPath, ObjProfile.Dataset.Username, strPwd);
                        ObjFSAShareInfo.SharePath = @"\\" + ObjProfile.Dataset.Sharefolders[sharecount].Server + @"\" + ObjProfile.Dataset.Sharefolders[sharecount].FolderPath;
                    }
                    ObjFSAShareInfo.ServerIP = ObjProfile.Dataset.Sharefolders[sharecount].Server;
                    ObjFSAShareInfo.ServerName = ObjProfile.Dataset.Sharefolders[sharecount].Server;
                    // m_IFSAShareInfo is a field and gains one entry for each share folder on each
                    // call.
                    m_IFSAShareInfo.Add(ObjFSAShareInfo);

                }

                try
                {
                    string strSharePathForLinux = "";
                    string strFullPath = strShareName;
                    // The share part is taken from strShareName: "\\srv\share" splits into "srv"
                    // and "share", the loop from index 1 builds "\share", and the trim leaves
                    // "share". An empty strShareName, as when the first file is not a UNC path,
                    // yields an empty string.
                    if (strFullPath.StartsWith(@"\\"))
                    {
                        string[] arrPaths = strFullPath.TrimStart('\\').Split('\\');
                        for (int i = 1; i < arrPaths.Count(); i++)
                        {
                            strSharePathForLinux = strSharePathForLinux + "\\" + arrPaths[i];
                        }
                        strSharePathForLinux = strSharePathForLinux.TrimStart('\\');
                    }
                    else
                    {
                        strSharePathForLinux = strFullPath;
                    }

                    #region Make Connection with Destination Server

                    Connection objConnection = new Connection();
                    ErrorDetail objErrorDetail = new ErrorDetail();
                    string strIPAddress = "";
                    int iErrorCode = 0;

                    // A name without a backslash yields a single element, so the same text is used
                    // as both the user and the domain part.
                    string[] arrDomainUSer = ObjProfile.Dataset.Username.Split('\\');

                    WindowsIdentity.GetCurrent();
                    IntPtr hUserToken = IntPtr.Zero;
                    string strDomainName = "";
                    // A dotted domain loses its last label: for "sales.local", Split gives
                    // "local", Remove cuts at its last position to leave "sales.", and TrimEnd
                    // gives "sales".
                    if (arrDomainUSer.First().Contains("."))
                    {
                        strDomainName = arrDomainUSer.First().Remove(arrDomainUSer.First().LastIndexOf(arrDomainUSer.First().Split(new char[] { '.' }).Last()));
                        strDomainName = strDomainName.TrimEnd('.');
                    }
                    else
                    {
                        strDomainName = arrDomainUSer.First();
                    }
                    // The new-credentials logon means the token's credentials apply
                    // to outbound network access. If logon fails, the connection step is skipped
                    // without raising an error, and scanning goes on under the current identity.
                    if (LogonUser(arrDomainUSer.Last(), strDomainName.TrimEnd('.'), strPwd, (int)LogonType.LOGON32_LOGON_NEW_CREDENTIALS, (int)LogonProvider.LOGON32_PROVIDER_DEFAULT, ref hUserToken) != 0)
                    {
                        // The thread keeps the impersonated identity for the rest of the scan; it is
                        // undone when the method ends. The identity holds its own copy of the token.
                        impersonationContext = new WindowsIdentity(hUserToken).Impersonate();
                        new SafeAccessTokenHandle(hUserToken).Dispose();

                        // The server, account and password are kept in fields for other members of
                        // the class.
                        m_LinuxIP = strServerName;
                        m_LinuxUserWithDomainName = ObjProfile.Dataset.Username;
                        m_LinuxPassword = strPwd;
                        objConnection.CheckOrCreateConnection(arrDomainUSer.First(), arrDomainUSer.Last(), strPwd, strServerName, ref strIPAddress, strSharePathForLinux, ref iErrorCode, ref objErrorDetail);
                        // NoError, CredentialNotMatched and MultipleConnection all let the run go
                        // on. Any other code records a failed row, logs it and sets bReturn to
                        // false, which skips the scan below.
                        switch (iErrorCode)
                        {
                            case (int)EErrorCodes.NoError:
                                break;
                            case (int)EErrorCodes.CredentialNotMatched:
                                // The credentials supplied conflict with an existing set of credentials i.e same agent will not be able to access linux cluster for different domain user.
                                break;
                            default:
                                if (iErrorCode != (int)EErrorCodes.MultipleConnection) // mount error
                                {
                                    // Failed rows are added under Locker_FailedFilesCount, the
                                    // same lock held around every InsertRowInDataTable call in
                                    // this method.
                                    lock (Locker_FailedFilesCount)
                                    {
                                        InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strSharePathForLinux, "Not able to communicate with " + strSharePathForLinux + " Error Code " + iErrorCode.ToString(), DateTime.Now, "", strServerName, ProfileID, 0, 0, "", "");
                                    }
                                    WriteErrorLog(strServerName + @"\" + strSharePathForLinux + "  Error Code : " + iErrorCode.ToString() + objErrorDetail.strErrorMessage, "", m_LogFolderpath);
                                    bReturn = false;
                                }
                                break;
                        }

                        string strPath = @"\\" + strServerName + @"\" + strSharePathForLinux;

                        strPath = GetWin32LongPath(strPath);

                        if (string.IsNullOrEmpty(m_LogFolderpath))
                        {
                            string ClassificationAgentFolderPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                            m_LogFolderpath = ClassificationAgentFolderPath.TrimEnd('\\') + @"\Logs";
                        }

                        if (!Directory.Exists(m_LogFolderpath))
                        {
                            Directory.CreateDirectory(m_LogFolderpath);
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // An exception in the connection step records the share name and message as a
                    // failed row and skips the scan, but the cleanup after it still runs.
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strShareName, ex.Message, DateTime.Now, "", strServerName, ProfileID, 0, 0, "", "");
                    }
                    bReturn = false;

                }

                // Folder classification gets allFiles as passed in, with no mask filtering and no
                // long-path rewrite.
                if (bReturn && m_FolderClassification)
                {
                    GetSensitiveFolder(ObjProfile, allFiles, pattern, dictionaryPattern, exactDataPattern, strServerName, ProfileID, true);
                }
                else if (bReturn)
                {
                    IEnumerable<FileInfo> selectedFiles = null;
                    List<FileInfo> FilesList = new List<FileInfo>();
                    foreach (var item in allFiles)
                    {
                        // Only names longer than 240 characters are rebuilt through
                        // GetWin32LongPath; shorter FileInfo objects are passed on unchanged.
                        if (item.FullName.Length > 240)
                        {
                            FileInfo objFile = new FileInfo(GetWin32LongPath(item.FullName));
                            FilesList.Add(objFile);
                        }
                        else
                        {
                            FilesList.Add(item);
                        }
                    }
                    if (ObjProfile.FileMask.Mode == "Include Selected")
                    {
                        #region Get Selected file on the basis of extenion and wild card


                        // FileInfo.Extension includes the dot and is compared without regard to
                        // case, so "Report.PDF" matches ".pdf". A file with no extension has ""
                        // and matches no entry.
                        IEnumerable<FileInfo> extensionMatches = FilesList.Where(file => IncludeFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));

                        IEnumerable<FileInfo> wildCardMatches = FilesList.Where(file => IsMatchWildCard(IncludeWildCard, file.Extension));

                        selectedFiles = extensionMatches.Concat(wildCardMatches);
                        // A file matched by both an extension and a wildcard appears twice after
                        // Concat; grouping by FullName keeps its first occurrence. These queries
                        // stay deferred until the scan enumerates them.
                        selectedFiles = selectedFiles.GroupBy(x => x.FullName).Select(x => x.First());
                        #endregion
                    }
                    else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                    {
                        #region Get Selected file on the basis of extenion and wild card
                        // A file is kept only if its extension is neither in the exclude list nor
                        // matched by an exclude wildcard.
                        selectedFiles = FilesList.Where(file => !ExcludeFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase)).Where(file => !IsMatchWildCard(ExcludeWildCard, file.Extension));
                        #endregion
                    }
                    else
                    {
                        selectedFiles = FilesList;
                    }

                    if (selectedFiles != null)
                    {
                        // With OCR on, the files are split in two: everything outside
                        // OCRImageFileExtention is scanned with THREADCOUNT 20, then the OCR and
                        // image files with THREADCOUNT 1. THREADCOUNT is a shared field, so it is
                        // set right before each call.
                        if (m_bOCREnable)
                        {
                            IEnumerable<FileInfo> allFilesOther = selectedFiles.Where(file => !OCRImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                            THREADCOUNT = 20;
                            GetSensitive(ObjProfile, allFilesOther, pattern, dictionaryPattern, exactDataPattern, strServerName, ProfileID, true);
                            IEnumerable<FileInfo> allFilesImage = selectedFiles.Where(file => OCRImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                            THREADCOUNT = 1;
                            GetSensitive(ObjProfile, allFilesImage, pattern, dictionaryPattern, exactDataPattern, strServerName, ProfileID, true);
                        }
                        else
                        {
                            // Without OCR, only ImageFileExtention files are left out; everything
                            // else is scanned in one call, including extensions found only in the
                            // OCR list.
                            IEnumerable<FileInfo> allFilesOther = selectedFiles.Where(file => !ImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                            THREADCOUNT = 20;
                            GetSensitive(ObjProfile, allFilesOther, pattern, dictionaryPattern, exactDataPattern, strServerName, ProfileID, true);
                        }
                    }

                }
                #region Clear Collection
                // Pending finalizers from the scan finish before DeleteInsensitiveFile runs.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                DeleteInsensitiveFile();
                // Files collected in FailedFiles get one more pass, in the same mode as the first,
                // with an empty server name and false as the last argument.
                if (FailedFiles.Count > 0)
                {
                    WriteErrorLog("Failed File Process : ", "", m_LogFolderpath);
                    if (m_FolderClassification)
                    {
                        GetSensitiveFolder(ObjProfile, FailedFiles, pattern, dictionaryPattern, exactDataPattern, "", ProfileID, false);
                    }
                    else
                    {
                        GetSensitive(ObjProfile, FailedFiles, pattern, dictionaryPattern, exactDataPattern, "", ProfileID, false);
                    }
                }
                // The transfer thread is stopped before the final flush and commit, so the last
                // copy to SQL Server below runs on this thread.
                if (tSQLiteToMainDB != null && tSQLiteToMainDB.IsAlive)
                {
                    tSQLiteToMainDB.Abort();
                }
                #region BulkInsert Failed Data Table
                // Failed rows are copied and the shared table is cleared, so rows added afterwards
                // are not lost in the flush. They go to SQL Server first and to SQLite if that
                // insert fails. A batch still pending after both writes failed keeps its rows.
                TakeFailedRowsIntoBatch();
                m_FailedDataTable.Clear();
                if (m_TempFailedDataTable.Rows.Count > 0)
                {

                    if (BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                    {

                    }
                    else if (InsertRowInSQLite(m_TempFailedDataTable))
                    {
                        m_TempFailedDataTable.Clear();
                    }
                }
                #endregion

                // Committed first; then, if the central database checks passed, one more
                // SQLite-to-SQL Server copy runs before the SQLite connection is closed.
                ObjSQLiteHelper.CommitTransaction();
                if (m_bIsMainSQLRunning)
                {
                    InsertDataSQLiteToMainDB(0, 1000);
                }
                ObjSQLiteHelper.CloseConnection();
                WriteErrorLog("Classification End : ", "", m_LogFolderpath);
                // Close the connection
                if (m_SqlConnection != null)
                {
                    m_SqlConnection.Close();
                }
                ObjOCR.Dispose();
                this.Dispose();
                ObjScanPDF.Dispose();
                ObjOCR = null;
                #endregion
            }
            catch (Exception ex)
            {
                #region Write errorlog
                // Any exception not handled above ends here: a "DS" row is recorded, the message
                // is kept in ErrorString, and CloseAfterFailedRun receives the transfer thread,
                // which is still null if the failure came before it was created.
                lock (Locker_FailedFilesCount)
                {
                    InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, "", ex.Message, DateTime.Now, "", "", ProfileID, 0, 0, "", "");
                }
                ErrorString = ex.Message;
                bReturn = false;
                #endregion
                CloseAfterFailedRun(tSQLiteToMainDB);
            }
            finally
            {
                // Runs on every exit path, so the impersonation started in the connection step
                // ends when the method returns.
                if (impersonationContext != null)
                {
                    impersonationContext.Undo();
                }
            }
            return bReturn;
        }
    }
}
