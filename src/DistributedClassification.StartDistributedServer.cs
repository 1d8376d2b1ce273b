/*
 * Runs one complete classification scan for a profile and reports whether it finished without an
 * unhandled exception. It first stores profile settings and prepares a per-profile cache folder,
 * the central SQL Server connection and a local SQLite results database. It then turns the
 * profile's file masks and template patterns into include/exclude extension lists and three
 * pattern lists. For each share it logs on with the profile credentials and impersonates that
 * identity, connects to the share, and walks its folder tree breadth-first, passing each folder to
 * GetAllFilesFromFolder. Afterwards it retries failed files, flushes failed rows to the central DB
 * or SQLite, commits SQLite, copies SQLite data to the main DB, moves cache files aside and
 * disposes its helpers.
 */
#region DLL_Import...
using SysazoDDCPro;
using Renci.SshNet;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Threading;

using System.IO.Compression;

using XMLManager;
using System.Management;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Xml.Linq;
using System.Diagnostics;
using System.Data.SQLite;
using System.Data;
using System.Linq;

using System.Data.SqlClient;
#endregion

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// ProfileID is stored in m_nProfileId and passed unchanged to GetAllFilesFromFolder and to
        /// the failed-file pass; when omitted it is 0.
        /// </summary>
        public bool StartDistributedServer(Profile ObjProfile, int ProfileID = 0)
        {
            // Stays true when individual shares fail logon, connection or listing; those failures
            // only set ErrorString and write to the log. Only the outer catch sets it to false.
            bool bIsSuccess = true;
            // Declared outside the try so the outer catch can hand it to CloseAfterFailedRun; it
            // stays null unless m_bSQLiteToMainDB starts the background copier.
            System.Threading.Thread tSQLiteToMainDB = null;

            try
            {
                m_ProfileName = ObjProfile.Name;
                m_ObjProfile = ObjProfile;
                // Only the exact value 1 enables OCR, and this method only ever sets the flag to
                // true.
                if (ObjProfile.FileMask.OCREnabled == 1)
                {
                    m_bOCREnable = true;
                }
                FillImageExtention();
                FillOCRExtention();
                // OCRImageFileExtention collects both OCR and image extensions, so it must be
                // filled after FillImageExtention and FillOCRExtention have run.
                OCRImageFileExtention.AddRange(OCRFileExtention);
                OCRImageFileExtention.AddRange(ImageFileExtention);
                WriteParameters(ObjProfile);
                m_nProfileId = ProfileID;
                if (ObjProfile.Dataset.Component != null)
                {
                    // Lowercased so the later comparisons with "unix", "linux" and the other
                    // component names match however the profile spells them; when Component is
                    // null the field keeps the value it already had.
                    m_ComponentType = ObjProfile.Dataset.Component.ToLower();
                }
                // The cache, SQLite and default log folders are all placed under the directory
                // that holds the executing assembly.
                m_DllFolderPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string strCacheFolder = m_DllFolderPath + "\\DDCModule\\cache\\" + m_ProfileName;
                if (!Directory.Exists(strCacheFolder))
                    Directory.CreateDirectory(strCacheFolder + "\\");
                // The marker file makes InsertDataInSQL run only when the marker is absent. The
                // marker is deleted near the end of this method; when an exception reaches the
                // outer catch first, this method does not delete it, and the next run skips
                // InsertDataInSQL.
                if (!File.Exists(strCacheFolder + "\\SQLInstanceRunning.txt"))
                {
                    new InsertDataInSQL(ObjProfile);
                    File.AppendAllText(strCacheFolder + "\\SQLInstanceRunning.txt", "");
                }
                UNCToLogicalPath = new Dictionary<string, string>();

                List<string> ExcludeFileExtention = new List<string>();
                List<string> IncludeFileExtention = new List<string>();
                List<string> IncludeWildCard = new List<string>();
                List<string> fileCrawingExcludeList = new List<string>();
                List<string> ExcludeWildCard = new List<string>();
                // Characters that mark a file-type mask as a wildcard. They are searched from
                // index 1, so the leading '*' of "*.pdf" does not make it a wildcard but "*.doc?"
                // is one.
                string WildCardString = "&?[]!-#*%";
                List<Pattern> RegexStringList = new List<Pattern>();
                List<Pattern> StringList = new List<Pattern>();
                List<Pattern> CaseSensitiveStringList = new List<Pattern>();
                // Acts as no limit until a nonzero FileSizeLimit replaces it further down.
                ulong filesizelimit = 99999999999999;
                
                // .db and .tmp are always passed as crawl exclusions, whatever the mask mode.
                fileCrawingExcludeList.Add(".db");
                fileCrawingExcludeList.Add(".tmp");

                // Every failure during central DB and SQLite setup is only logged, and the scan
                // goes on; if the exception comes before m_bIsMainSQLRunning is assigned, the flag
                // keeps its previous value.
                try
                {
                    WriteErrorLog("Classification Start : ", "", this.m_LogFolderpath, false, false);
                    WriteErrorLog("OCR Enable : " + this.m_bOCREnable.ToString(), "", this.m_LogFolderpath, false);
                    WriteErrorLog("Component Type : " + this.m_ComponentType, "", this.m_LogFolderpath, false);

                    //Call following method to make structure(file, folder) for Failed File
                    CreateColumnInFailedDataTable();

                    // All four calls run before their results are tested, so each one runs even
                    // when an earlier one failed. CreateDestinationDB is tried again for each
                    // share further down if it returns false here.
                    var bIsDBInfoOK = ReadDBInfo(ObjProfile);
                    m_IsDBCreated = CreateDestinationDB();
                    var bIsConnectionOK = MakeSQLConnection(m_DBInfo);
                    var bIsTableExist = CheckErrorTableExistance();

                    // The main SQL database counts as running only when the DB info was read, the
                    // connection opened and the error table exists; otherwise each of the three
                    // results is logged so the failing step can be identified.
                    if (bIsDBInfoOK && bIsConnectionOK && bIsTableExist)
                    {

                        m_bIsMainSQLRunning = true;
                    }
                    else
                    {
                        WriteErrorLog("ReadDBInfo : " + bIsDBInfoOK.ToString(), "", this.m_LogFolderpath, false);
                        WriteErrorLog("Central DB Connection : " + bIsConnectionOK.ToString(), "", this.m_LogFolderpath, false);
                        WriteErrorLog("Error Table Exist : " + bIsTableExist.ToString(), "", this.m_LogFolderpath, false);
                        m_bIsMainSQLRunning = false;
                    }

                    //Folder create which store data in DB
                    WriteErrorLog("MainSQLRunning : " + m_bIsMainSQLRunning.ToString(), "", this.m_LogFolderpath, false);
                    string strDBFolder = m_DllFolderPath + "\\SQLite";
                    if (!Directory.Exists(strDBFolder))
                        Directory.CreateDirectory(strDBFolder);

                    //Create SQLite DB for Results
                    ErrorDetail ClsError = new ErrorDetail();
                    WriteErrorLog("Enter CreateDataBase : " + m_bIsMainSQLRunning.ToString(), "", this.m_LogFolderpath, false);
                    // ClsError reports whether the SQLite database was created, and it gates the
                    // initial copy to the main DB below.
                    ObjSQLiteHelper.CreateDataBase(strDBFolder, ObjProfile.Name, ref ClsError);
                    WriteErrorLog("Exist CreateDataBase : " + m_bIsMainSQLRunning.ToString(), "", this.m_LogFolderpath, false);
                    
                    try
                    {
                        // Records each share's server in ServerDetails and creates the table first
                        // if it is missing. The IF NOT EXISTS insert keeps one row per server, and
                        // a null server is stored as an empty string. A single try surrounds the
                        // loop, so an exception on one server skips the remaining servers and is
                        // only logged.
                        for (int ServerIndex = 0; ServerIndex < ObjProfile.Dataset.Sharefolders.Count(); ServerIndex++)
                        {

                            using (SqlCommand cmd1 = new SqlCommand("", m_SqlConnection))
                            {
                                cmd1.CommandText = @"If Not Exists (select name from sys.tables where name = 'ServerDetails')
                                            begin
                                            CREATE TABLE[dbo].[ServerDetails](
                                            [FileServer] NVARCHAR(450) NOT NULL
                                            )
                                            end
                                            If Not Exists(Select [FileServer] from ServerDetails where [FileServer]=@FileServer)
                                            begin
                                            Insert INto ServerDetails ([FileServer]) Values(@FileServer)
                                            end";
                                cmd1.Parameters.AddWithValue("@FileServer", ObjProfile.Dataset.Sharefolders[ServerIndex].Server ?? string.Empty);
                                bool bCloseConnection = false;
                                // Opens the shared connection only when it is not already open and
                                // closes only a connection it opened, leaving any caller's open
                                // connection as it was.
                                if (m_SqlConnection.State != System.Data.ConnectionState.Open)
                                {
                                    m_SqlConnection.Open();
                                    bCloseConnection = true;
                                }

                                cmd1.ExecuteNonQuery();

                                if (bCloseConnection)
                                {
                                    m_SqlConnection.Close();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("ServerDetails : " + ex.Message, "", this.m_LogFolderpath, false);
                    }


                    // Rows left in SQLite are copied to the main DB before scanning only when
                    // SQLite was created, the background copier is off and the main DB is
                    // reachable; the call passes the arguments 0 and 1000.
                    if (ClsError.bIsSuccess && !m_bSQLiteToMainDB && m_bIsMainSQLRunning)
                        InsertDataSQLiteToMainDB(0, 1000);
                }
                catch (Exception ex) { WriteErrorLog("Central DB Setup : " + ex.Message, "", this.m_LogFolderpath, false); }


                //Begin Transaction
                ObjSQLiteHelper.BeginTransaction();

                
                // When enabled, SQLiteToMainDB runs on its own thread for the whole crawl and is
                // aborted after the failed-file pass if it is still alive.
                if (m_bSQLiteToMainDB)
                {
                   
                    tSQLiteToMainDB = new System.Threading.Thread(new ThreadStart(SQLiteToMainDB));
                    tSQLiteToMainDB.Start();
                    WriteErrorLog("tSQLiteToMainDB : " + tSQLiteToMainDB.IsBackground.ToString(), "", this.m_LogFolderpath, false);
                    WriteErrorLog("tSQLiteToMainDB.Start() : ", "", this.m_LogFolderpath, false);

                    // IsBackground is changed after Start, so the first log line above records the
                    // value before the change, which is false for a new thread.
                    tSQLiteToMainDB.IsBackground = true;
                }



                // A zero FileSizeLimit keeps the unbounded default. Otherwise the value is
                // multiplied by 1024, so 500 becomes 512000, the figure written to the "File Size
                // in Byte" log line.
                if (ObjProfile.FileMask.FileSizeLimit != 0)
                {
                    filesizelimit = (ulong)(ObjProfile.FileMask.FileSizeLimit * 1024);
                }
                // Only the value 1 turns on bIsGetAllCount, which is logged per share as the regex
                // count setting.
                if (ObjProfile.ShowRegexCount == 1)
                {
                    bIsGetAllCount = true;
                }

                // Log lines written before this point use whatever m_LogFolderpath already held;
                // from here it defaults to a Logs folder beside the assembly.
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    this.m_LogFolderpath = this.m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }
                if (!Directory.Exists(m_LogFolderpath))
                    System.IO.Directory.CreateDirectory(m_LogFolderpath);

                WriteErrorLog("File Size in Byte : " + filesizelimit.ToString(), "", this.m_LogFolderpath, false);

                // In include mode, blank and duplicate masks are first removed from the profile
                // object itself. Wildcard masks are set aside and each mask is normalised to a
                // dotted extension. The ToExtensionForm forms of the wildcard masks are then
                // removed, so IncludeFileExtention holds only plain extensions. Any mode other
                // than the two tested leaves both extension lists empty.
                if (ObjProfile.FileMask.Mode == "Include Selected")
                {
                    ObjProfile.FileMask.Masks.FileTypes = ObjProfile.FileMask.Masks.FileTypes.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                    IncludeWildCard = ObjProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);
                    for (int ListCount = 0; ListCount < ObjProfile.FileMask.Masks.FileTypes.Count(); ListCount++)
                    {
                        // "*.pdf" becomes ".pdf", ".pdf" is kept and "pdf" becomes ".pdf";
                        // TrimStart removes every leading '*'.
                        if (ObjProfile.FileMask.Masks.FileTypes[ListCount].StartsWith("*."))
                        {
                            IncludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[ListCount].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[ListCount].StartsWith("."))
                        {
                            IncludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[ListCount]);
                        }
                        else
                        {
                            IncludeFileExtention.Add("." + ObjProfile.FileMask.Masks.FileTypes[ListCount]);
                        }

                    }
                    IncludeFileExtention = IncludeFileExtention.Except(IncludeWildCard.Select(ToExtensionForm)).ToList();
                }
                else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                {
                    // Exclude mode uses the same wildcard split and normalisation as include mode,
                    // but blanks and duplicates are not filtered out of the masks first.
                    ExcludeWildCard = ObjProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);
                    for (int ListCount = 0; ListCount < ObjProfile.FileMask.Masks.FileTypes.Count(); ListCount++)
                    {
                        if (ObjProfile.FileMask.Masks.FileTypes[ListCount].StartsWith("*."))
                        {
                            ExcludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[ListCount].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[ListCount].StartsWith("."))
                        {
                            ExcludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[ListCount]);
                        }
                        else
                        {
                            ExcludeFileExtention.Add("." + ObjProfile.FileMask.Masks.FileTypes[ListCount]);
                        }
                    }
                    ExcludeFileExtention = ExcludeFileExtention.Except(ExcludeWildCard.Select(ToExtensionForm)).ToList();
                }

                // PatternNameList makes each pattern name go through decryption, anchor rewriting
                // and list assignment once across all templates. Each template's objtvp.Pattern
                // still records every distinct name it uses. Because SearchFor is rewritten in
                // place on the profile, a pattern met again under an already seen name is not
                // rewritten a second time.
                List<string> PatternNameList = new List<string>();
                CommonTask commonTask = new CommonTask();
                Connection con = new Connection();
                // The key and IV are passed to DecryptStringFromBytes_Aes for every pattern whose
                // SearchType is "Default".
                byte[] key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
                byte[] iv = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
                // With no templates all three pattern lists stay empty, so bMatchCount is later
                // allocated with length zero.
                if (ObjProfile.Templates != null)
                {
                    for (int PlistCount = 0; PlistCount < ObjProfile.Templates.TemplateList.Count(); PlistCount++)
                    {
                        TempVsPattern objtvp = new TempVsPattern();
                        objtvp.Temp = ObjProfile.Templates.TemplateList[PlistCount].Name;
                        objtvp.Pattern = new List<string>();
                        if (ObjProfile.Templates.TemplateList[PlistCount].Tags != null)
                        {
                            for (int k = 0; k < ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList.Count(); k++)
                            {
                                if (ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns != null)
                                {

                                    for (int j = 0; j < ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList.Count(); j++)
                                    {
                                        if (!objtvp.Pattern.Contains(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].Name))
                                        {
                                            objtvp.Pattern.Add(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].Name);
                                        }
                                        if (!PatternNameList.Contains(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].Name))
                                        {
                                            byte[] arrByte = null;
                                            PatternNameList.Add(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].Name);
                                            // The pattern type decides which of the three lists
                                            // receives it: "Regular Expression", "Case Sensitive
                                            // String", or the plain string list for any other
                                            // type.
                                            if (ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].Type == "Regular Expression")
                                            {

                                                // Only "Default" patterns have their SearchFor
                                                // stored as base64 ciphertext; other search types
                                                // are used exactly as given.
                                                if (ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchType == "Default")
                                                {
                                                    arrByte = Convert.FromBase64String(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor);
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = commonTask.DecryptStringFromBytes_Aes(arrByte, key, iv);
                                                }
                                                // Leading and trailing ^ or $ anchors are replaced
                                                // by word boundaries. For example "^ab$" becomes
                                                // "\bab$" here and then "\bab\b" in the next block.
                                                if (ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor.StartsWith("^") || ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor.StartsWith("$"))
                                                {
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor.TrimStart('^');
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor.TrimStart('$');
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor;
                                                }
                                                if (ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor.EndsWith("^") || ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor.EndsWith("$"))
                                                {
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor.TrimEnd('^');
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor.TrimEnd('$');
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor + @"\b";
                                                }
                                                RegexStringList.Add(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j]);

                                            }
                                            else if (ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].Type == "Case Sensitive String")
                                            {
                                                if (ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchType == "Default")
                                                {
                                                    arrByte = Convert.FromBase64String(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor);
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = commonTask.DecryptStringFromBytes_Aes(arrByte, key, iv);

                                                }
                                                // The case-sensitive string is wrapped in word
                                                // boundaries, so "Secret" becomes "\bSecret\b" and
                                                // matches only as a whole word.
                                                ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor + @"\b";
                                                CaseSensitiveStringList.Add(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j]);

                                            }
                                            else
                                            {
                                                if (ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchType == "Default")
                                                {
                                                    arrByte = Convert.FromBase64String(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor);
                                                    ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = commonTask.DecryptStringFromBytes_Aes(arrByte, key, iv);

                                                }
                                                // Plain strings get the same word-boundary wrapping
                                                // as case-sensitive ones and go to StringList.
                                                ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j].SearchFor + @"\b";
                                                StringList.Add(ObjProfile.Templates.TemplateList[PlistCount].Tags.TagList[k].Patterns.PatternList[j]);

                                            }
                                        }
                                    }

                                }
                            }
                        }
                        // One entry per template is added, even for a template with no tags or
                        // patterns.
                        mappedList.Add(objtvp);
                    }
                }

                // The profile password is decrypted once and reused for the share info, the logon,
                // the connection and the m_LinuxPassword field of every share.
                string RetrivePass = SysazoEncryption.DecryptString(ObjProfile.Dataset.Password);
                int index;
                for (index = 0; index < ObjProfile.Dataset.Sharefolders.Count(); ++index)
                {
                    // For this component type a server given as a host name is resolved through
                    // GetIPorHost. The result replaces the name in both FolderPath and Server on
                    // the profile, so the crawl loop below uses the resolved value.
                    if(this.m_ComponentType=="netapp")
                    {
                        ErrorDetail objError = new ErrorDetail();
                        if (!con.bIsIPAddress(ObjProfile.Dataset.Sharefolders[index].Server, ref objError))
                        {
                            string strIPorHost = con.GetIPorHost(ObjProfile.Dataset.Sharefolders[index].Server, ref objError);
                            ObjProfile.Dataset.Sharefolders[index].FolderPath = ObjProfile.Dataset.Sharefolders[index].FolderPath.Replace(ObjProfile.Dataset.Sharefolders[index].Server, strIPorHost);
                            ObjProfile.Dataset.Sharefolders[index].Server = strIPorHost;
                        }
                    }
                    FSAShareInfo objInfo = new FSAShareInfo();
                    objInfo.DomainNameWithUserName = ObjProfile.Dataset.Username;
                    objInfo.Password = RetrivePass;
                    // For unix and linux, a temporary connection is made and the cluster share
                    // paths are read before the logical path lookup that follows, which depends on
                    // that state.
                    if (this.m_ComponentType == "unix" || this.m_ComponentType == "linux")
                    {
                        MakeTempConnection(ObjProfile.Dataset.Sharefolders[index].Server, ObjProfile.Dataset.Username, RetrivePass);
                        GetClusterSharePath(ObjProfile.Dataset.Sharefolders[index].Server);
                    }
                    if (this.m_ComponentType == "unix" || this.m_ComponentType == "linux")
                    {
                        objInfo.LogicalPath = GetLogicalPathFromSharePathInLinuxAndUnix(ObjProfile.Dataset.Sharefolders[index].FolderPath);
                        objInfo.SharePath = ObjProfile.Dataset.Sharefolders[index].FolderPath;
                    }
                    else
                    {
                        // A FolderPath beginning with \\ is taken as a full UNC path. Otherwise
                        // one is built from the server and folder, so server "fs01" with folder
                        // "data\hr" gives "\\fs01\data\hr".
                        if (ObjProfile.Dataset.Sharefolders[index].FolderPath.StartsWith(@"\\"))
                        {
                            objInfo.LogicalPath = GetLogicalPathFromSharePath(ObjProfile.Dataset.Sharefolders[index].FolderPath, ObjProfile.Dataset.Username, RetrivePass);
                            objInfo.SharePath = ObjProfile.Dataset.Sharefolders[index].FolderPath;
                        }

                        else
                        {
                            objInfo.LogicalPath = GetLogicalPathFromSharePath(@"\\" + ObjProfile.Dataset.Sharefolders[index].Server + @"\" + ObjProfile.Dataset.Sharefolders[index].FolderPath, ObjProfile.Dataset.Username, RetrivePass);
                            objInfo.SharePath = @"\\" + ObjProfile.Dataset.Sharefolders[index].Server + @"\" + ObjProfile.Dataset.Sharefolders[index].FolderPath;
                        }
                    }
                    // ServerIP and ServerName both take the Server string, which may be an address
                    // or a host name depending on the profile and the resolution step above.
                    objInfo.ServerIP = ObjProfile.Dataset.Sharefolders[index].Server;
                    objInfo.ServerName = ObjProfile.Dataset.Sharefolders[index].Server;
                    this.m_IFSAShareInfo.Add(objInfo);
                }

                //Here all sharepath is Already Added
                for (int ServerIndex = 0; ServerIndex < ObjProfile.Dataset.Sharefolders.Count(); ServerIndex++)
                {
                    // Every share's info has already been added to m_IFSAShareInfo by the loop
                    // above. An exception for one share is logged, ErrorString is set and the loop
                    // moves on to the next share.
                    try
                    {

                        if (!m_IsDBCreated)
                        {
                            m_IsDBCreated = CreateDestinationDB();
                        }

                        string sharefolderPath = "";
                        string serverFP = ObjProfile.Dataset.Sharefolders[ServerIndex].FolderPath;

                        // Strips the server from a UNC path to get the share-relative path.
                        // "\\fs01\data\hr" trims to "fs01\data\hr", splits into fs01, data and hr,
                        // and rejoins from index 1 as "data\hr". A path without a leading \\ is
                        // used as it is.
                        if (serverFP.StartsWith(@"\\"))
                        {
                            var FPArray = serverFP.TrimStart(new char[] { '\\' }).Split(new char[] { '\\' });
                            for (int i = 1; i < FPArray.Count(); i++)
                            {
                                sharefolderPath = sharefolderPath + @"\" + FPArray[i];
                            }
                            sharefolderPath = sharefolderPath.TrimStart('\\');
                        }
                        else
                        {
                            sharefolderPath = serverFP;
                        }

                        m_FileServer = ObjProfile.Dataset.Sharefolders[ServerIndex].Server;
                        con = new Connection();


                        ErrorDetail objError = new ErrorDetail();
                        string strIPAddress = "";

                        int returncode = 0;

                        var usernamesplit = ObjProfile.Dataset.Username.Split('\\');
                        IntPtr hUserToken = IntPtr.Zero;
                        var strDomainName = "";
                        if (usernamesplit.First().Contains("."))
                        {
                            strDomainName = usernamesplit.First().Remove(usernamesplit.First().LastIndexOf(usernamesplit.First().Split('.').Last()));
                            strDomainName = strDomainName.TrimEnd('.');
                            
                        }
                        else
                        {
                            strDomainName = usernamesplit.First();
                        }
                        
                        WindowsIdentity.GetCurrent();
                        
                        // LOGON32_LOGON_NEW_CREDENTIALS keeps the local identity but uses the
                        // given credentials for outbound network access. A nonzero result means
                        // the logon succeeded; otherwise the share is skipped in the else branch.
                        if (LogonUser(usernamesplit.Last(), strDomainName.TrimEnd('.'), RetrivePass, (int)LogonType.LOGON32_LOGON_NEW_CREDENTIALS, (int)LogonProvider.LOGON32_PROVIDER_DEFAULT, ref hUserToken) != 0)
                        {
                            // The crawl of this share runs inside these scopes. On exit the
                            // impersonation is undone, the identity is disposed and the token
                            // handle is closed, in reverse order.
                            using (new SafeAccessTokenHandle(hUserToken))
                            using (WindowsIdentity newId = new WindowsIdentity(hUserToken))
                            using (WindowsImpersonationContext impersonatedUser = newId.Impersonate())
                            {
                                // These fields take the current share's server, username and
                                // password, replacing those of any previous share.
                                m_LinuxIP = ObjProfile.Dataset.Sharefolders[ServerIndex].Server;
                                m_LinuxUserWithDomainName = ObjProfile.Dataset.Username;
                                m_LinuxPassword = RetrivePass;
                                #region Connection

                                // CredentialNotMatched is passed over without a log entry, and
                                // NoError and MultipleConnection count as success. Any other code
                                // sets ErrorString through WindowsErrorCode and is logged. In
                                // every case the crawl below still runs.
                                con.CheckOrCreateConnection(usernamesplit.First(), usernamesplit.Last(), RetrivePass, ObjProfile.Dataset.Sharefolders[ServerIndex].Server, ref strIPAddress, sharefolderPath, ref returncode, ref objError);
                                switch (returncode)
                                {
                                    case (int)EErrorCodes.CredentialNotMatched:
                                        break;
                                    default:
                                        if (returncode != (int)EErrorCodes.NoError && returncode != (int)EErrorCodes.MultipleConnection)
                                        {
                                            lock (Locker_FailedFilesCount)
                                            {
                                                this.ErrorString = WindowsErrorCode(returncode);
                                            }
                                            WriteErrorLog(ObjProfile.Dataset.Sharefolders[ServerIndex].Server + @"\" + sharefolderPath + "  Error Code : " + returncode.ToString() + objError.strErrorMessage, "", this.m_LogFolderpath, false, false);
                                        }

                                        break;
                                }
                                #endregion
                                var testDirectoryPath = @"\\" + ObjProfile.Dataset.Sharefolders[ServerIndex].Server + @"\" + sharefolderPath;

                                WriteErrorLog("Connection Success  : "+testDirectoryPath, "", m_LogFolderpath, false);
                                try
                                {
                                    // The long-path form is checked by constructing a
                                    // DirectoryInfo; if that throws, the plain UNC path is
                                    // restored and used for the crawl.
                                    testDirectoryPath = GetWin32LongPath(testDirectoryPath);
                                    DirectoryInfo tDir = new DirectoryInfo(testDirectoryPath);
                                }
                                catch(Exception ex)
                                {
                                    WriteErrorLog("Error during 32LongPath  : " + ex.Message, "", m_LogFolderpath, false);
                                    WriteErrorLog("Folder Path  : " +testDirectoryPath, "", m_LogFolderpath, false);
                                    WriteErrorLog(".net framework not upto 4.6.2 at Agent PC  : ", "", m_LogFolderpath, false);
                                    testDirectoryPath = @"\\"+ ObjProfile.Dataset.Sharefolders[ServerIndex].Server + @"\" + sharefolderPath;

                                }
                                if (string.IsNullOrEmpty(m_LogFolderpath))
                                {
                                    var ClassificationAgentFolderPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                    this.m_LogFolderpath = ClassificationAgentFolderPath.TrimEnd('\\') + "\\Logs";
                                }
                                if (!Directory.Exists(m_LogFolderpath))
                                    System.IO.Directory.CreateDirectory(m_LogFolderpath);

                                WriteErrorLog("Get All Regex Count : " + bIsGetAllCount.ToString(), "", this.m_LogFolderpath, false, false);
                                WriteErrorLog("Error Data Flow SQLite to Main DB : " + m_bSQLiteToMainDB.ToString(), "", this.m_LogFolderpath, false, false);
                                // Reallocated for each share, with one flag per pattern across the
                                // three lists: 3 regexes, 2 strings and 1 case-sensitive string
                                // give 6 flags.
                                bMatchCount = new bool[(RegexStringList.Count() + StringList.Count() + CaseSensitiveStringList.Count())];
                                WriteErrorLog("Number of Patterns : " + bMatchCount.Count().ToString(), "", this.m_LogFolderpath, false, false);
                                WriteErrorLog("Folder Path : " + testDirectoryPath, "", this.m_LogFolderpath, false, false);

                                // FullPathList works as a FIFO queue for a breadth-first walk: the
                                // head's subfolders are appended, its files are processed, then it
                                // is removed. With root holding A and B, the list goes from [root]
                                // to [root, A, B] and then to [A, B]. If listing subfolders fails,
                                // the head's own files are still processed.
                                var FullPathList = new List<string>();
                                FullPathList.Add(testDirectoryPath);
                                while (FullPathList.Count > 0)
                                {
                                    // Clearing m_bIsThreadRunning stops this share's walk, and
                                    // every later share's walk then ends before its first folder.
                                    if (!m_bIsThreadRunning)
                                        break;
                                    try
                                    {
                                        var chiledFolder = Directory.GetDirectories(FullPathList[0]);
                                        FullPathList.AddRange(chiledFolder);
                                    }
                                    catch (Exception e)
                                    {
                                        // ErrorString is assigned under Locker_FailedFilesCount
                                        // here, as in the other places this method sets it during
                                        // the scan.
                                        lock (Locker_FailedFilesCount)
                                        {
                                            this.ErrorString = "One or more folders failed to scan.";
                                            WriteErrorLog(e.Message, "", this.m_LogFolderpath, false, false);
                                        }
                                    }

                                    DirectoryInfo dir1 = new DirectoryInfo(FullPathList[0]);
                                    GetAllFilesFromFolder(ObjProfile, dir1, fileCrawingExcludeList, filesizelimit, IncludeFileExtention, ExcludeFileExtention, IncludeWildCard, ExcludeWildCard, RegexStringList, StringList, CaseSensitiveStringList, ObjProfile.Dataset.Sharefolders[ServerIndex].Server, ProfileID);
                                    FullPathList.RemoveAt(0);
                                }

                            }

                        }
                        else
                        {
                            // The Win32 error from the failed logon is turned into ErrorString and
                            // logged with the share path, and this share is not scanned.
                            int logonError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                            lock (Locker_FailedFilesCount)
                            {
                                this.ErrorString = WindowsErrorCode(logonError);
                            }
                            WriteErrorLog(ObjProfile.Dataset.Sharefolders[ServerIndex].Server + @"\" + sharefolderPath + "  Logon Error Code : " + logonError.ToString(), "", this.m_LogFolderpath, false, false);
                        }

                    }
                    catch (Exception e)
                    {
                        lock (Locker_FailedFilesCount)
                        {
                            this.ErrorString = "One or more folders failed to scan.";
                            WriteErrorLog(e.Message, "", this.m_LogFolderpath, false, false);
                            // Leaving the lock through continue releases it before the next share
                            // starts.
                            continue;
                        }

                    }
                }

                // Runs once, after every share has been crawled or skipped.
                DeleteInsensitiveFile();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Files that failed during the crawl get one more pass, at folder level when
                // m_FolderClassification is set and at file level otherwise, with an empty server
                // string.
                if (FailedFiles.Count > 0)
                {
                    WriteErrorLog("Failed File Process : ", "", this.m_LogFolderpath, false, false);
                    if (m_FolderClassification)
                    {
                        GetSensitiveFolder(ObjProfile, FailedFiles, RegexStringList, StringList, CaseSensitiveStringList, "", ProfileID, false);
                    }
                    else
                    {
                        GetSensitive(ObjProfile, FailedFiles, RegexStringList, StringList, CaseSensitiveStringList, "", ProfileID, false);
                    }

                }

                // The background copier is stopped before the failed rows are batched and flushed,
                // so both do not work on the data at the same time.
                if (tSQLiteToMainDB != null && tSQLiteToMainDB.IsAlive)
                {
                    tSQLiteToMainDB.Abort();
                }
                // Failed rows go into m_TempFailedDataTable and the working table is cleared. The
                // batch goes to the main DB in bulk first. Only if that fails is it written to
                // SQLite, and the batch is cleared only when that write succeeds.
                TakeFailedRowsIntoBatch();
                m_FailedDataTable.Clear();

                if (m_TempFailedDataTable.Rows.Count > 0)
                {
                    if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                    {
                        if (InsertRowInSQLite(m_TempFailedDataTable))
                        {
                            m_TempFailedDataTable.Clear();
                        }
                    }
                }

                //Commit Transaction
                ObjSQLiteHelper.CommitTransaction();
                // The transaction is committed before the copy so that rows written during the
                // scan are included, and the SQLite connection is closed only after the copy.
                if (m_bIsMainSQLRunning)
                    InsertDataSQLiteToMainDB(0, 1000);
                // Close connection
                ObjSQLiteHelper.CloseConnection();

                // The profile's cache files with m_Extension are moved into
                // TempFileServer\<profile> in creation-time order. The marker file is deleted
                // whether or not the moves succeed, so the next run calls InsertDataInSQL again.
                string strDestFolderPath = m_DllFolderPath + @"\DDCModule\cache\TempFileServer\" + m_ProfileName;
                string strSrcFolderPath = m_DllFolderPath + @"\DDCModule\cache\" + m_ProfileName;
                string strInstanceFile = strSrcFolderPath + @"\SQLInstanceRunning.txt";

                try
                {
                    if (!Directory.Exists(strDestFolderPath))
                        Directory.CreateDirectory(strDestFolderPath + @"\");

                    //Rename DataBase files
                    if (Directory.Exists(strSrcFolderPath))
                    {
                        var dir = new DirectoryInfo(strSrcFolderPath);
                        foreach (var file in dir.GetFiles("*" + m_Extension).OrderBy(file => file.CreationTime.Date).ThenBy(file => file.CreationTime.TimeOfDay).ToList())
                        {
                            File.Move(file.FullName, strDestFolderPath + "\\" + file.Name);
                        }

                    }

                    if (File.Exists(strInstanceFile))
                        File.Delete(strInstanceFile);
                }
                catch (Exception e)
                {
                    if (File.Exists(strInstanceFile))
                        File.Delete(strInstanceFile);
                }
                // Summary counts and the total size in GB are written once per run.
                WriteErrorLog("Profile Name : " + m_ProfileName + " Total Classified Files Counts : " + m_ScannedFilesCount.ToString() + "  Total Failed Files Count : " + m_FailedFilesCount.ToString() + " Total Size : " + dScannedFileInGB.ToString() + " GB", "", this.m_LogFolderpath, false, false);

                WriteErrorLog("Classification End : ", "", this.m_LogFolderpath, false, false);
                // The SQL connection is closed before the OCR helper, this object and the PDF
                // scanner are disposed.
                if (m_SqlConnection != null)
                {
                    m_SqlConnection.Close();
                }
                ObjOCR.Dispose();
                Dispose();
                ObjScanPDF.Dispose();
            }
            catch (Exception e)
            {
                // Any exception escaping the steps above ends here: CloseAfterFailedRun receives
                // the copier thread, which may be null, and the method returns false.
                CloseAfterFailedRun(tSQLiteToMainDB);
                lock (Locker_FailedFilesCount)
                {
                }
                this.ErrorString = e.Message;
                // An error message containing "Thread is " is reported as a scan that stopped
                // before completion rather than as raw exception text.
                if (this.ErrorString.Contains("Thread is "))
                {
                    this.ErrorString = "Last scan stopped before completion ";
                }
                bIsSuccess = false;
            }
            return bIsSuccess;
        }
    }
}
