/*
 * Moves cached classification results from disk into SQL Server on a background worker that loops
 * until stopped. Each pass lists the cache files, oldest first, into a shared queue. It turns
 * every XML record in a file into an upsert against the RiskAnalysis table and runs the statements
 * in batches. A file is deleted only after its statements ran without a caught error. The
 * constructor that takes a profile drains one cache folder using that profile's connection
 * settings; the other constructors walk each subfolder of the cache, load the profile XML named
 * after the folder and read connection settings for it. Connection settings land in m_DBInfo,
 * which also drives CreateDestinationDB, the step that creates the database, tables and Split
 * function when they are missing.
 */
using DataAccessLayer;
using SysazoDDCPro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using XMLManager;

namespace DistributionServer
{
    /// <summary>
    /// Creating an instance is enough to start work, because every constructor ends by starting the
    /// worker. In the shown code the loop ends only when StopInsertDataInSQL clears the running
    /// flag.
    /// </summary>
    public class InsertDataInSQL: IDisposable
    {

        #region Private Variables
        /// <summary>
        /// Holds the full paths of the cache files waiting to be sent. EnumerateResidueDumps clears
        /// and refills it on every pass, and DoWork dequeues from it. Clear, Enqueue and Dequeue
        /// run under a lock on Value, while the Count checks in DoWork read it without the lock.
        /// </summary>
        Lazy<WaitingQueue<string>> _insertQueryWaitingList;
        /// <summary>
        /// The single worker that runs bgWorkerSqlHelper_DoWork. Its completed handler starts it
        /// again, so one instance keeps one loop alive.
        /// </summary>
        BackgroundWorker _bgWorkerInsertToSql;
        /// <summary>
        /// Static, so it is shared by every instance, and each constructor replaces it with a new
        /// empty dictionary.
        /// </summary>
        static Dictionary<string, string> UNCToLogicalPath;
        /// <summary>
        /// Baseline last-write time of the watched settings file: dbinfo.dat when there is no
        /// profile, otherwise Profiles\&lt;name&gt;.xml. bIsFileUpdate compares against it.
        /// </summary>
        private DateTime m_FileLastUpdateTime;

        /// <summary>
        /// Starts as an empty object, so the null checks pass but ServerName stays null until a
        /// ReadDBInfo call succeeds. DoWork and CreateDestinationDB treat a null ServerName as the
        /// signal to resolve folder paths first.
        /// </summary>
        DataAccessLayer.DatabaseInfo m_DBInfo   = new DataAccessLayer.DatabaseInfo ();
        string m_DllFolderPath                  = "";
        string m_ProfilePath                    = "";
        string LogFolderpath                    = "";
        /// <summary>
        /// File name of the marker written into m_ProfilePath, holding the current time, whenever a
        /// statement or a whole pass fails.
        /// </summary>
        string CentralSQLDownTime               = "CentralSQLDownTime.txt";
        /// <summary>
        /// Loop flag read by DoWork before each pass and before each file, and by the completed
        /// handler before a restart.
        /// </summary>
        bool m_bIsThreadRunning                 = true;
        /// <summary>
        /// Root folder that the profile branch reads its files from, and whose subfolders the other
        /// branch walks.
        /// </summary>
        string m_ClassifiedDataPath             = "";
        DistributedClassification ObjDisClassification = new DistributedClassification ();
        string m_RawSQLConnectionString = "";
        /// <summary>
        /// True only for the profile constructor. It selects the single-folder branch of DoWork;
        /// every other constructor leaves it false.
        /// </summary>
        bool m_CallFromDll = false;
        bool m_CallFromExt = false;
        /// <summary>
        /// Database name prepared most recently. It starts empty, so the first pass always sees a
        /// different name, runs CreateDestinationDB and logs the profile details.
        /// </summary>
        string m_OldDBName = "";
        Int64 m_profilechecksum = 0;
        /// <summary>
        /// Set once CreateDestinationDB reports that every step succeeded. Until then the profile
        /// branch retries the creation on each pass.
        /// </summary>
        bool m_IsDBCreated = false;
        #endregion
        #region Constructor
        /// <summary>
        /// Sets up folders and the change baseline, then starts the worker. Here m_ObjProfile is
        /// still null, because chained constructors assign it only after this body returns. Errors
        /// are logged and the instance stays unstarted past the failing step.
        /// </summary>
        public InsertDataInSQL()
        {
            try
            {                
                ObjDisClassification.WriteErrorLog("InsertDataInSQL Enter : ", "", LogFolderpath, false, true);
                if (string.IsNullOrEmpty(m_DllFolderPath))
                {                    
                    // Folder of the running assembly. The log folder, cache folder, dbinfo.dat and
                    // Profiles paths are all built from it.
                    m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }


                
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    // TrimEnd stops a trailing backslash from producing a double separator, so
                    // C:\App\ and C:\App both give C:\App\Logs.
                    LogFolderpath = m_DllFolderPath.TrimEnd(new char[] { '\\' }) + "\\Logs";
                }

                if (!Directory.Exists(LogFolderpath))
                {
                    Directory.CreateDirectory(LogFolderpath);
                }

                

                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    // With no profile, files are read from DDCModule\cache\TempFileServer; with a
                    // profile, from a cache subfolder named after it.
                    if(m_ObjProfile == null)
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd(new char[] { '\\' }) + "\\DDCModule\\cache\\TempFileServer";
                    else
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd(new char[] { '\\' }) + "\\DDCModule\\cache\\" + m_ObjProfile.Name;
                }

                if (!Directory.Exists(m_ClassifiedDataPath))
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                
                // Records the baseline write time of the file that bIsFileUpdate will watch, so a
                // change made after construction is reported on the next check.
                if (m_ObjProfile == null)
                {
                    FileInfo fileInfo = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");
                    m_FileLastUpdateTime = fileInfo.LastWriteTime;
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(m_DllFolderPath + "\\Profiles\\" + m_ObjProfile.Name + ".xml");
                    m_FileLastUpdateTime = fileInfo.LastWriteTime;
                }
                // The queue is created lazily on first access to Value, and all access inside this
                // class goes through Value.
                _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();               
                UNCToLogicalPath = new Dictionary<string, string>();

                // Default file pattern for cache files. The string constructor may override it
                // after the worker has already started.
                m_Extension = "*.dag";
                _bgWorkerInsertToSql = new BackgroundWorker();
                // Cancellation support is enabled, so the completed handler can tell a cancelled
                // run apart from a normal return; the shown code never requests cancellation.
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                _bgWorkerInsertToSql.DoWork += new DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += _bgWorkerInsertToSql_RunWorkerCompleted;
                // The worker starts here, on a thread-pool thread, before any chained constructor
                // body has run.
                _bgWorkerInsertToSql.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("InsertDataInSQL Catch : Error : " + ex.Message, "", LogFolderpath, false, true);
            }
        }
        /// <summary>
        /// Restarts the worker whenever DoWork returns without cancellation while the running flag
        /// is still set. This covers an exception that escapes the loop, for example from the
        /// logging call outside its try. After StopInsertDataInSQL the flag is false, so no restart
        /// happens.
        /// </summary>
        private void _bgWorkerInsertToSql_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!(e.Cancelled) && m_bIsThreadRunning)
                {
                    _bgWorkerInsertToSql.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("RunWorkerCompleted Catch : Error : " + ex.Message, "", LogFolderpath, false, true);
            }
        }
        /// <summary>
        /// The chained this() runs first, so the worker is already running when these assignments
        /// happen. Its later passes read the updated extension and folder.
        /// </summary>
        public InsertDataInSQL(string extension) : this()
        {
            m_Extension = extension;
            // For *.rdc files, the root moves up to DDCModule\cache so that the folder walk in
            // DoWork covers every profile subfolder under it.
            if (m_Extension == "*.rdc")
            {
                m_CallFromExt = true;
                m_ClassifiedDataPath = m_DllFolderPath.TrimEnd(new char[] { '\\' }) + "\\DDCModule\\cache";
            }
        }
        /// <summary>
        /// Sets the profile before any path is computed, so the cache folder and the watched file
        /// are both the profile's own. It does not chain to this(), so it repeats that setup
        /// itself.
        /// </summary>
        public InsertDataInSQL(XMLManager.Profile ObjProfile)
        {
            try
            {
                ObjDisClassification.WriteErrorLog("InsertDataInSQL Enter : ", "", LogFolderpath, false, true);
                m_ObjProfile = ObjProfile;
                if (string.IsNullOrEmpty(m_DllFolderPath))
                {
                    m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    LogFolderpath = m_DllFolderPath.TrimEnd(new char[] { '\\' }) + "\\Logs";
                }
                if (!Directory.Exists(LogFolderpath))
                {
                    Directory.CreateDirectory(LogFolderpath);
                }
                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    if (m_ObjProfile == null)
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd(new char[] { '\\' }) + "\\DDCModule\\cache";
                    else
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd(new char[] { '\\' }) + "\\DDCModule\\cache\\" + m_ObjProfile.Name;
                }
                if (!Directory.Exists(m_ClassifiedDataPath))
                {
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                }
                if (m_ObjProfile == null)
                {
                    FileInfo fileInfo = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");
                    m_FileLastUpdateTime = fileInfo.LastWriteTime;
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(m_DllFolderPath + "\\Profiles\\" + m_ObjProfile.Name + ".xml");
                    m_FileLastUpdateTime = fileInfo.LastWriteTime;
                }

                _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();
                UNCToLogicalPath = new Dictionary<string, string>();

                m_Extension = "*.dag";
                // Set before RunWorkerAsync, so the very first pass already takes the
                // single-profile branch.
                m_CallFromDll = true;
                _bgWorkerInsertToSql = new BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                _bgWorkerInsertToSql.DoWork += new DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += _bgWorkerInsertToSql_RunWorkerCompleted;
                _bgWorkerInsertToSql.RunWorkerAsync();

                // Stored after the worker has started, so the first pass may run before this value
                // is set.
                m_profilechecksum = ObjProfile.ProfileChecksum;
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("InsertDataInSQL Catch : Error : " + ex.Message, "", LogFolderpath, false, true);
            }
        }

        /// <summary>
        /// Chains to this(), which runs with a null profile, so the cache folder stays
        /// TempFileServer and m_CallFromDll stays false. The worker therefore walks subfolders, and
        /// the profile set here is used mainly by CreateDestinationDB's fallback.
        /// </summary>
        public InsertDataInSQL(XMLManager.Profile ObjProfile, string extension) : this()
        {
            m_Extension = extension;            
            m_ObjProfile = ObjProfile;
        }
        #endregion
        #region Properties        

        /// <summary>
        /// Search pattern passed to GetFiles, such as *.dag or *.rdc.
        /// </summary>
        string m_Extension { get; set; }
        /// <summary>
        /// Profile whose connection settings and name drive the single-profile branch. It is
        /// replaced when DoWork reloads the profile XML after a change.
        /// </summary>
        XMLManager.Profile m_ObjProfile { get; set; }
        #endregion

        #region Private Member

        /// <summary>
        /// Counts enumeration calls across passes. After the 31st call it triggers Dispose and
        /// starts again from zero.
        /// </summary>
        int iEnumerateResidueDumpsCount = 0;

        /// <summary>
        /// Rebuilds the queue from m_ClassifiedDataPath, so it reflects only the files on disk
        /// right now. Files kept after a failure are queued again on the next pass, and deleted
        /// files drop out. Exceptions are logged, and the queue keeps whatever state it reached.
        /// </summary>
        private void EnumerateResidueDumps()
        {
            try
            {
                iEnumerateResidueDumpsCount++;
                if (Directory.Exists(m_ClassifiedDataPath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(m_ClassifiedDataPath);
                    // Sorting by date and then by time of day is the same as sorting by
                    // CreationTime, so the oldest file is sent first. For example, a file made at
                    // 09:00 is sent before one made at 09:05 on the same day.
                    List<FileInfo> listInfo = dirInfo.GetFiles(m_Extension)
                        .OrderBy(file => file.CreationTime.Date)
                        .ThenBy(file => file.CreationTime.TimeOfDay)
                        .ToList();

                    // The queue is cleared before refilling, so paths left over from an
                    // interrupted pass are not queued twice.
                    lock (_insertQueryWaitingList.Value)
                    {
                        _insertQueryWaitingList.Value.Clear();
                    }
                    foreach (FileInfo fileInfo in listInfo)
                    {
                        lock (_insertQueryWaitingList.Value)
                        {
                            _insertQueryWaitingList.Value.Enqueue(fileInfo.FullName);
                        }
                    }

                    // An empty folder adds a 10-second pause here, on top of the 10-second sleep
                    // at the end of each DoWork pass.
                    if(listInfo.Count() == 0)
                    {
                        Thread.Sleep(10000);
                    }
                    
                    // Dispose does not stop the worker. After the first call, Dispose(bool)
                    // returns early on its disposed flag, so later calls only force a garbage
                    // collection and wait for finalizers.
                    if(iEnumerateResidueDumpsCount > 30)
                    {
                        Dispose();
                        iEnumerateResidueDumpsCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("EnumerateResidueDumps Catch : Error : " + ex.Message, "", LogFolderpath, false, true);
            }
        }

        /// <summary>
        /// Same rebuild as the overload above, but for one profile subfolder in the folder walk. An
        /// empty folder pauses for 1 second instead of 10, so a walk over many empty folders is not
        /// slowed much. Each folder's call clears the queue, so only one folder's files are queued
        /// at a time.
        /// </summary>
        private void EnumerateResidueDumps( string ClassifiedDataPath)
        {
            try
            {
                iEnumerateResidueDumpsCount++;
                if (Directory.Exists(ClassifiedDataPath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(ClassifiedDataPath);
                    List<FileInfo> listInfo = dirInfo.GetFiles(m_Extension)
                             .OrderBy(file => file.CreationTime.Date)
                             .ThenBy(file => file.CreationTime.TimeOfDay)
                             .ToList();

                    lock (_insertQueryWaitingList.Value)
                    {
                        _insertQueryWaitingList.Value.Clear();
                    }
                    foreach (FileInfo fileInfo in listInfo)
                    {
                        lock (_insertQueryWaitingList.Value)
                        {
                            _insertQueryWaitingList.Value.Enqueue(fileInfo.FullName);
                        }
                    }

                    if (listInfo.Count() == 0)
                    {
                        Thread.Sleep(1000);
                    }

                    if (iEnumerateResidueDumpsCount > 30)
                    {
                        Dispose();
                        iEnumerateResidueDumpsCount = 0;
                    }

                }
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("EnumerateResidueDumps Catch : Error : " + ex.Message, "", LogFolderpath, false, true);
            }
        }

        /// <summary>
        /// Worker loop. Each pass runs one of two branches, catches and logs any failure, writes
        /// the downtime marker, then sleeps 10 seconds. It returns only after the running flag is
        /// cleared.
        /// </summary>
        private void bgWorkerSqlHelper_DoWork(object sender, DoWorkEventArgs e)
        {
            ObjDisClassification.WriteErrorLog("bgWorkerSqlHelper_DoWork Enter  ", "", LogFolderpath, false, true);
            while (m_bIsThreadRunning)
            {

                try
                {
                    #region For Dll Calling

                    // Single-profile branch: reload the profile if its XML changed, queue the
                    // cache files, resolve database settings, make sure the database exists, then
                    // send every queued file over one connection.
                    if (m_CallFromDll)
                    {
                        // When the profile XML has a newer write time, it is parsed again, and the
                        // parsed profile replaces m_ObjProfile only if parsing returned an object.
                        // A failed parse keeps the previous settings.
                        if (bIsFileUpdate())
                        {
                            // Resets the profile folder to the assembly's Profiles folder whenever
                            // the current value does not end in Profiles, including the empty
                            // value it starts with.
                            if (!m_ProfilePath.EndsWith("Profiles"))
                            {
                                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                m_ProfilePath = m_DllFolderPath + "\\Profiles";
                            }
                            string filename = m_ProfilePath + "\\" + m_ObjProfile.Name + ".xml";
                            XMLManager.Profile objProfile = null;
                            if (File.Exists(filename))
                            {
                                objProfile = (XMLManager.Profile)XMLParser.ParseXML(filename, typeof(XMLManager.Profile));
                                if (objProfile != null)
                                {
                                    m_ObjProfile = objProfile;
                                }
                            }
                        }

                        // The queue is filled before the settings are read, so the files found on
                        // this pass are the ones sent with the settings resolved just below.
                        EnumerateResidueDumps();

                        // A null ServerName means no settings have been read yet. The folder paths
                        // are resolved first, and *.rdc runs look under DDCModule.
                        if (m_DBInfo == null || m_DBInfo.ServerName == null)
                        {
                            if (string.IsNullOrEmpty(m_DllFolderPath))
                            {
                                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                            }
                            if (m_Extension == "*.rdc" && !m_DllFolderPath.EndsWith("\\DDCModule"))
                            {
                                m_DllFolderPath = m_DllFolderPath + "\\DDCModule";
                            }
                            m_ProfilePath = m_DllFolderPath + "\\Profiles";
                        }
                        // Settings come from dbinfo.dat when there is no profile, otherwise from
                        // the profile's DBConnectionString. A failed read leaves the previous
                        // m_DBInfo in place.
                        if (m_ObjProfile == null)
                        {
                            ReadDBInfo();
                        }
                        else
                        {
                            ReadDBInfo(m_ObjProfile);
                        }
                        // Runs until one call reports full success. On the first pass the name
                        // check below also calls it, because m_OldDBName starts empty.
                        if(m_IsDBCreated == false)
                        {
                            m_IsDBCreated = CreateDestinationDB();
                        }
                        

                        // A changed database name, for example after the profile was edited to
                        // point elsewhere, prepares the new database and logs the profile id,
                        // server and name.
                        if (m_OldDBName != m_DBInfo.DatabaseName)
                        {
                            CreateDestinationDB();
                            m_OldDBName = m_DBInfo.DatabaseName;
                            ObjDisClassification.WriteErrorLog("Profile Id : " + m_ObjProfile.ProfileID, "", LogFolderpath, false, true);
                            ObjDisClassification.WriteErrorLog("Profile Database IP : " + m_DBInfo.ServerName, "", LogFolderpath, false, true);
                            ObjDisClassification.WriteErrorLog("Profile Database Name  : " + m_DBInfo.DatabaseName, "", LogFolderpath, false, true);
                        }

                        // Counts files sent over this connection, so the settings file is checked
                        // on every 21st file.
                        int iConnectioncountSame = 0;
                        
                        // Windows authentication clears the user name and password; otherwise the
                        // stored user and the decrypted password are sent.
                        SqlConnectionStringBuilder sqlConnBuilder = new SqlConnectionStringBuilder
                        {
                            DataSource = m_DBInfo.ServerName,
                            InitialCatalog = m_DBInfo.DatabaseName,
                            IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                            UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                            Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                        };

                        bool isConnected = true;
                        // The builder's Integrated Security=True is rewritten as SSPI, and a
                        // trailing semicolon is trimmed before a 300-second connection timeout is
                        // appended.
                        using (SqlConnection sqlConn = new SqlConnection(sqlConnBuilder.ConnectionString.Replace("Integrated Security=True", 
                            "Integrated Security=SSPI"). TrimEnd(new char[] { ';' }) + ";Connection TimeOut=300" ))
                        {
                            // Drains the queue. Each file gets its own command with a 180-second
                            // timeout, and each file's statements run to completion before the
                            // next file is dequeued.
                            while (_insertQueryWaitingList.Value.Count > 0)
                            {
                                iConnectioncountSame++;
                                using (SqlCommand sqlComm = new SqlCommand())
                                {
                                    sqlComm.Connection = sqlConn;
                                    sqlComm.CommandTimeout = 180;
                                    // A stop request takes effect between files, so the file being
                                    // sent is always finished first.
                                    if (!m_bIsThreadRunning)
                                    {
                                        break;
                                    }
                                    // On every 21st file, a changed settings file ends the pass
                                    // early. The unsent files stay on disk and are queued again by
                                    // the next enumeration.
                                    if (iConnectioncountSame > 20)
                                    {
                                        iConnectioncountSame = 0;
                                        if (bIsFileUpdate())
                                        {
                                            break;
                                        }
                                    }
                                    // The connection opens on the first file only. If Open throws,
                                    // the outer catch logs the failure, writes the marker and
                                    // retries on the next pass, and no path has been dequeued yet.
                                    if (sqlConn.State != ConnectionState.Open)
                                    {
                                        sqlConn.Open();
                                    }

                                    string cacheFilePath = string.Empty;
                                    lock (_insertQueryWaitingList.Value)
                                    {
                                        cacheFilePath = _insertQueryWaitingList.Value.Dequeue();
                                    }
                                    string serverName = string.Empty;

                                    // GetQuery may already have run full batches of 100 statements
                                    // on this command. It returns the remaining statements, or
                                    // null when the file could not be read and sent completely.
                                    string query = GetQuery(cacheFilePath, sqlComm, ref serverName);
                                    sqlComm.CommandText = query;
                                    isConnected = true;
                                    try
                                    {
                                        // Nothing runs when the file gave no server name or no
                                        // leftover statements. A file of exactly 100 statements,
                                        // for example, was already sent in full inside GetQuery.
                                        if ((!string.IsNullOrEmpty(serverName)) && (!string.IsNullOrEmpty(sqlComm.CommandText)))
                                            sqlComm.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Marks the time of the failure and logs the message. The
                                        // query text is also logged, but only when a
                                        // lass_query_log folder exists under the log folder.
                                        File.WriteAllText(m_ProfilePath + "\\" + CentralSQLDownTime, DateTime.Now.ToString());
                                        ObjDisClassification.WriteErrorLog("ExecuteNonQuery 1 Catch : Error : " + ex.Message, "", LogFolderpath, false, true);

                                        if (Directory.Exists(LogFolderpath + "\\lass_query_log"))
                                        {
                                            ObjDisClassification.WriteErrorLog("Query 1 -> : " + sqlComm.CommandText, "", LogFolderpath + "\\lass_query_log", false, true);
                                        }
                                        // A failed execution keeps the file, so the same
                                        // statements are sent again on a later pass.
                                        isConnected = false;
                                      
                                    }
                                    sqlComm.Dispose();
                                    if (File.Exists(cacheFilePath))
                                    {
                                        // The file is deleted only when no execution error was
                                        // caught and GetQuery did not return null. A null means
                                        // some records were never sent. Batches that were already
                                        // sent are re-sent later, which updates the same rows,
                                        // because each statement checks for an existing row first.
                                        if(isConnected && query != null)
                                        { 
                                            File.Delete(cacheFilePath);
                                            ObjDisClassification.WriteErrorLog("Processed File Name : " + cacheFilePath, "", LogFolderpath, false, true);
                                            isConnected = true;
                                        }                                       
                                    }
                                    GC.Collect();
                                }
                            }
                            sqlConn.Close();
                        }
                    }

                    #endregion

                    #region For Exe Calling

                    else
                    {
                        // Folder-walk branch: each subfolder of the cache root is named after a
                        // profile, and its files are sent with that profile's database settings.
                        string[] directories = Directory.GetDirectories(m_ClassifiedDataPath);

                        int len = directories.Count();
                        
                        for (int countDir = 0; countDir < len; countDir++)
                        {
                            // Queues only this folder's files, replacing those of the previous
                            // folder.
                            EnumerateResidueDumps(directories[countDir]);

                            if (m_DBInfo == null || m_DBInfo.ServerName == null)
                            {
                                if (string.IsNullOrEmpty(m_DllFolderPath))
                                {
                                    m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                                }
                                if (m_Extension == "*.rdc" && !m_DllFolderPath.EndsWith("\\DDCModule"))
                                {
                                    m_DllFolderPath = m_DllFolderPath + "\\DDCModule";
                                }
                                m_ProfilePath = m_DllFolderPath + "\\Profiles";
                            }

                            XMLManager.Profile objProfile = null;

                            try
                            {
                                DirectoryInfo dInfo = new DirectoryInfo(directories[countDir]);

                                if (!m_ProfilePath.EndsWith("Profiles"))
                                {
                                    m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                    m_ProfilePath = m_DllFolderPath + "\\Profiles";
                                }
                        
                                // The profile file is looked up by folder name, for example
                                // cache\HR is read with Profiles\HR.xml.
                                string filename = m_ProfilePath + "\\" + dInfo.Name + ".xml";

                                if (File.Exists(filename))
                                {
                                    objProfile = (XMLManager.Profile)XMLParser.ParseXML(filename, typeof(XMLManager.Profile));
                                }

                                // Time since the folder was last written, used just below to
                                // delete folders that have stayed empty.
                                TimeSpan timeDuration = DateTime.Now - dInfo.LastWriteTime;

                                // Profiles for these components are skipped here, so their queued
                                // files are not sent by this loop. When no profile XML was found,
                                // objProfile is null, this line throws, and the catch below logs
                                // the folder path.
                                if (objProfile.Dataset.Component == "OneDrive for Business" || objProfile.Dataset.Component.StartsWith("Exchange") || objProfile.Dataset.Component.StartsWith("SharePoint"))
                                    continue;

                                // A folder is removed only if it has been idle for more than 5
                                // minutes and holds no files. For example, a folder last written 6
                                // minutes ago with no files is deleted, and one written 3 minutes
                                // ago is kept.
                                if (timeDuration.TotalMinutes > 5 && Directory.GetFiles(dInfo.FullName).Count() == 0)
                                {

                                    Directory.Delete(dInfo.FullName, true);
                                }
                            }
                            catch (Exception)
                            {
                                ObjDisClassification.WriteErrorLog("Delete Folder From TempFolder : " + directories[countDir], "", LogFolderpath, false, true);
                            }

                        

                            // Without a profile, only dbinfo.dat is read, and this folder's queued
                            // files are not sent on this pass.
                            if (objProfile == null)
                            {
                                ReadDBInfo();
                            }
                            else
                            {
                                ReadDBInfo(objProfile);
                                // Moving to a profile with a different database prepares that
                                // database first and logs the switch.
                                if (m_OldDBName != m_DBInfo.DatabaseName)
                                {
                                    CreateDestinationDB();
                                    m_OldDBName = m_DBInfo.DatabaseName;
                                    ObjDisClassification.WriteErrorLog("Profile Id : " + objProfile.ProfileID, "", LogFolderpath, false, true);
                                    ObjDisClassification.WriteErrorLog("Profile Database IP : " + m_DBInfo.ServerName, "", LogFolderpath, false, true);
                                    ObjDisClassification.WriteErrorLog("Profile Database Name  : " + m_DBInfo.DatabaseName, "", LogFolderpath, false, true);
                                }

                                int iConnectioncountSame = 0;
                                SqlConnectionStringBuilder sqlConnBuilder = new SqlConnectionStringBuilder
                                {
                                    DataSource = m_DBInfo.ServerName,
                                    InitialCatalog = m_DBInfo.DatabaseName,
                                    IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                                    UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                                    Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                                };
                                bool isConnected = true;
                                // Opens a new connection for each folder, using the settings just
                                // read for that folder's profile. The per-file steps below match
                                // the single-profile branch, including the rule for keeping or
                                // deleting a file.
                                using (SqlConnection sqlConn = new SqlConnection(sqlConnBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").TrimEnd(new char[] { ';' }) + ";Connection TimeOut=300"))
                                {

                                    while (_insertQueryWaitingList.Value.Count > 0)
                                    {
                                        iConnectioncountSame++;

                                        using (SqlCommand sqlComm = new SqlCommand())
                                        {
                                            sqlComm.Connection = sqlConn;
                                            sqlComm.CommandTimeout = 180;
                                            if (!m_bIsThreadRunning)
                                            {
                                                break;
                                            }
                                            if (sqlConn.State != ConnectionState.Open)
                                            {
                                                sqlConn.Open();
                                            }
                                            string cacheFilePath = string.Empty;
                                            lock (_insertQueryWaitingList.Value)
                                            {
                                                cacheFilePath = _insertQueryWaitingList.Value.Dequeue();
                                            }
                                            string serverName = string.Empty;
                                            string query = GetQuery(cacheFilePath, sqlComm, ref serverName);
                                            sqlComm.CommandText = query;
                                            isConnected = true;
                                            try
                                            {
                                                if ((!string.IsNullOrEmpty(serverName)) && (!string.IsNullOrEmpty(sqlComm.CommandText)))
                                                    sqlComm.ExecuteNonQuery();
                                            }
                                            catch (Exception ex)
                                            {
                                                File.WriteAllText(m_ProfilePath + "\\" + CentralSQLDownTime, DateTime.Now.ToString());
                                                ObjDisClassification.WriteErrorLog("ExecuteNonQuery 1 Catch : Error : " + ex.Message, "", LogFolderpath, false, true);
                                                if (Directory.Exists(LogFolderpath + "\\lass_query_log"))
                                                    ObjDisClassification.WriteErrorLog("Query 1 -> : " + sqlComm.CommandText, "", LogFolderpath + "\\lass_query_log", false, true);
                                                isConnected = false;
                                            }
                                            sqlComm.Dispose();
                                            if (File.Exists(cacheFilePath))
                                            {
                                                if (isConnected && query != null)
                                                { 
                                                    File.Delete(cacheFilePath);
                                                    ObjDisClassification.WriteErrorLog("Processed File Name : " + cacheFilePath, "", LogFolderpath, false, true);
                                                    isConnected = true;
                                                }
                                            }
                                            GC.Collect();
                                        }
                                    }
                                    sqlConn.Close();
                                }
                            }
                        }
                    }

                    #endregion
                }
                catch (Exception ex)
                {
                    // Any failure in a pass, such as the profile folder being missing or the
                    // database being unreachable, records the downtime marker. The loop then
                    // sleeps and tries again.
                    File.WriteAllText(m_ProfilePath + "\\" + CentralSQLDownTime, DateTime.Now.ToString());
                    ObjDisClassification.WriteErrorLog("bgWorkerSqlHelper_DoWork Catch : Error : " + ex.Message, "", LogFolderpath, false, true);
                }
                Thread.Sleep(10000);
            }
            ObjDisClassification.WriteErrorLog("bgWorkerSqlHelper_DoWork Exit  ", "", LogFolderpath, false, true);
        }
        /// <summary>
        /// Returns true when the watched file's write time differs from the stored baseline. In the
        /// profile case it also stores the new time, so the change is reported once.
        /// </summary>
        private bool bIsFileUpdate()
        {
            bool isFileChanged = false;
            try
            {
                if (m_ObjProfile == null)
                {
                    FileInfo fileInfo = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");
                    if (m_FileLastUpdateTime != fileInfo.LastWriteTime)
                        isFileChanged = true;
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(m_DllFolderPath + "\\Profiles\\" + m_ObjProfile.Name + ".xml");
                    if (m_FileLastUpdateTime != fileInfo.LastWriteTime)
                    {
                        isFileChanged = true;
                        m_FileLastUpdateTime = fileInfo.LastWriteTime;
                    }
                }
            }
            catch (Exception)
            {
                ObjDisClassification.WriteErrorLog("bIsFileUpdate Enter  ", "", LogFolderpath, false, true);
            }
            return isFileChanged;
        }
        /// <summary>
        /// Connects to the server without a database to create the database if it is missing, then
        /// connects to it and creates the tables and the Split function. Each step catches its own
        /// error and marks the result as failed, but the remaining steps still run. The method
        /// returns true only if every step succeeded.
        /// </summary>
        private bool CreateDestinationDB()
        {
            bool isSuccess = true;
            try
            {
                // With no server known yet, the paths are resolved and settings are read from
                // m_ObjProfile. When that profile is null, the read fails inside ReadDBInfo and is
                // logged there.
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    if (string.IsNullOrEmpty(m_DllFolderPath))
                    {
                        m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    }
                    m_ProfilePath = m_DllFolderPath + "\\Profiles";
                    if (m_Extension == "*.rdc" && !m_DllFolderPath.EndsWith("\\DDCModule"))
                    {
                        m_DllFolderPath = m_DllFolderPath + "\\DDCModule";
                    }
                    ReadDBInfo(m_ObjProfile);
                }
                if (m_DBInfo != null)
                {
                    try
                    {
                        // No InitialCatalog is set, so the connection uses the login's default
                        // database. That connection works even when the target database does not
                        // exist yet.
                        SqlConnectionStringBuilder sqlConnBuilder = new SqlConnectionStringBuilder
                        {
                            DataSource = m_DBInfo.ServerName,
                            IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                            UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                            Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                        };
                        using (SqlConnection sqlConn = new SqlConnection(sqlConnBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").TrimEnd(new char[] { ';' }) + ";Connection TimeOut=300"))
                        {
                            using (SqlCommand sqlComm = new SqlCommand())
                            {
                                sqlComm.Connection = sqlConn;
                                sqlComm.CommandTimeout = 180;
                                // A new connection is always closed, so this branch always opens
                                // it and runs the create.
                                if (sqlConn.State != ConnectionState.Open)
                                {
                                    sqlConn.Open();
                                    // Single quotes are doubled for the N'' literal and double
                                    // quotes are doubled for the quoted identifier. For example,
                                    // O'Neil becomes N'O''Neil' and "O'Neil".
                                    sqlComm.CommandText = "" +
                                       " IF  NOT EXISTS (SELECT * FROM sys.databases  WHERE name = N'" + m_DBInfo.DatabaseName.Replace("'", "''") + "')" +
                                       "    CREATE DATABASE \"" + m_DBInfo.DatabaseName.Replace("\"", "\"\"") + "\" ;";
                                    sqlComm.ExecuteNonQuery();

                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ObjDisClassification.WriteErrorLog("CreateDestinationDB 1 " + ex.Message, "", LogFolderpath, false, true);
                        isSuccess = false;
                    }
                    // Second connection, this time into the target database, so the table
                    // statements below run there.
                    SqlConnectionStringBuilder sqlDBConnBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = m_DBInfo.ServerName,
                        InitialCatalog = m_DBInfo.DatabaseName,
                        IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                        UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                        Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                    };
                    using (SqlConnection sqlConn = new SqlConnection(sqlDBConnBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").TrimEnd(new char[] { ';' }) + ";Connection TimeOut=300"))
                    {
                        using (SqlCommand sqlComm = new SqlCommand())
                        {
                            sqlComm.Connection = sqlConn;
                            sqlComm.CommandTimeout = 180;
                            if (sqlConn.State != ConnectionState.Open)
                            {
                                sqlConn.Open();
                                string tableName = "";

                                try
                                {
                                     // Every table statement is guarded by IF NOT EXISTS on
                                     // sys.tables, so repeated calls leave existing tables and
                                     // data untouched.
                                     tableName = "RiskAnalysis";
                                    // RiskAnalysis receives the upserts. The index on
                                    // FilePathChecksum and FilePathLength includes FilePath, which
                                    // lets the upsert's existence check be answered from the
                                    // index. FilePathChecksum is nvarchar(400), matching the
                                    // truncation in GetQuery.
                                    sqlComm.CommandText = ""
                                    + " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + tableName + "')" +

                                    "     begin " +
                                    "CREATE TABLE [dbo].[" + tableName + "](" +
                                    "    [Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                    " [_When][datetime] NULL," +
                                    "     [FilePath]  [nvarchar](max) NOT NULL,      [ClassificationType]  [nvarchar](max) NULL," +
                                    "    [RiskLevel]  bigint NULL ,    [DataOwner] [nvarchar](256) NULL,    [InsertionTime]  [datetime] NULL, " +
                                    "    [FileServer]  [nvarchar](256) NULL,    [LastAccessedTime]  [datetime] NULL,    [ProfileID]  [int] NULL," +
                                    "    [Confidence]  [nvarchar](max) NULL,    [MonetaryValue]  bigint NULL ,    [Count]  [int] NULL,    [Compliance]  [nvarchar](max) NULL," +
                                    "    [FilePathChecksum]  [nvarchar](400) NOT NULL,    [FilePathLength]  [int] NOT NULL,    [ReservedStr1] [nvarchar](1024) NULL ," +
                                    "   [ReservedStr2] [nvarchar](400) NULL ,   [ReservedInt1] int NULL ,   [ReservedInt2] bigint NULL ,   [ReservedDateTime] datetime NULL , CONSTRAINT [PK_" + tableName + "] " +
                                    "PRIMARY KEY CLUSTERED \r\n" +
                                    "( \r\n" +
                                    "[Id] ASC \r\n" +
                                    ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                    ") \r\n" +
                                    "CREATE NONCLUSTERED INDEX [IDX_NCI_FILEPATHCHECKSUM] ON [dbo].[" + tableName + "] ([FilePathChecksum] ASC,  [FilePathLength] ASC) INCLUDE(FilePath , ClassificationType , Confidence , Compliance) \r\n" +
                                    "CREATE NONCLUSTERED INDEX [IDX_NCI_RISKLEVEL] ON [dbo].[" + tableName + "] ([RiskLevel] ASC)\r\n\r\n" +
                                    "CREATE NONCLUSTERED INDEX [IDX_NCI_FILESERVER] ON [dbo].[" + tableName + "] ([FileServer]) \r\n" +
                                    "CREATE NONCLUSTERED INDEX [IDX_NCI_MONETARYVALUE] ON [dbo].[" + tableName + "] ([MonetaryValue]) \r\n" +
                                    "END \r\n\r\n";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ObjDisClassification.WriteErrorLog("Table Name : RiskAnalysis  " + ex.Message, "", LogFolderpath, false, true);
                                    isSuccess = false;
                                }

                                try
                                {
                                    tableName = "tblErrorInfo";
                                    // Error table with its own identity key. This class only
                                    // creates it.
                                    sqlComm.CommandText = ""
                                                                          + " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + tableName + "')" +
                                        "     begin " +
                                        "CREATE TABLE [dbo].[" + tableName + "](" +
                                        "    [Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                        " [ClassifierType] [nvarchar](50) NULL,    [AgentServer]  [nvarchar](1024) NULL,    [FilePath]  [nvarchar](4000) NULL,    [ErrorMessage]  [nvarchar](4000) NULL,    [ErrorTime]  [datetime] NULL, " +
                                        "    [Criticality]  [nvarchar](50) NULL,    [FileServer]  [nvarchar](1024) NULL,    [ProfileID]  [int] NULL,    [ReservedInt1] int NULL ,   [ReservedInt2] int NULL , " +
                                        "  [ReservedStr1] [nvarchar](4000) NULL ,   [ReservedStr2] [nvarchar](4000) NULL ,   CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED " +
                                        "( [Id] ASC ) WITH   (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)   ON [PRIMARY]) ON [PRIMARY] End";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ObjDisClassification.WriteErrorLog("Table Name : tblErrorInfo  " + ex.Message, "", LogFolderpath, false, true);
                                    isSuccess = false;
                                }

                                try
                                {
                                    tableName = "ServerDetails";
                                    // Keyed on FileServer, so each server name can appear only
                                    // once.
                                    sqlComm.CommandText = ""
                                                                          + " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + tableName + "')" +
                                        "   begin " +
                                        "CREATE TABLE [dbo].[" + tableName + "](" +
                                        "   [FileServer] [nvarchar](450) NOT NULL,  CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED " +
                                        "( [FileServer] ASC ) WITH   (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)   ON [PRIMARY]) ON [PRIMARY] End";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ObjDisClassification.WriteErrorLog("Table Name : ServerDetails  " + ex.Message, "", LogFolderpath, false, true);
                                    isSuccess = false;
                                }


                                try
                                {
                                    tableName = "GRAPH_TEMP1";
                                    // GRAPH_TEMP1 to GRAPH_TEMP3 are created without keys or
                                    // indexes; this class only creates them.
                                    sqlComm.CommandText = ""
                                                                          + " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + tableName + "')" +
                                        "   begin " +
                                        "CREATE TABLE [dbo].[" + tableName + "](" +
                                        "   [ID] [int] NOT NULL,  [_When] datetime ,  [FilePath] [nvarchar](MAX) ,  [ClassificationType] [nvarchar](MAX) ," +
                                        "  [FileServer] [nvarchar](256) ," +
                                        "  [Compliance] [nvarchar](MAX) ,  [RiskLevel] bigint , [MonetaryValue] bigint , [LastAccessedTime] datetime)  End";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ObjDisClassification.WriteErrorLog("Table Name : ServerDetails  " + ex.Message, "", LogFolderpath, false, true);
                                    isSuccess = false;
                                }


                                try
                                {
                                    tableName = "GRAPH_TEMP2";
                                    sqlComm.CommandText = ""
                                                                          + " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + tableName + "')" +
                                        "   begin " +
                                        "CREATE TABLE [dbo].[" + tableName + "](" +
                                        "   [ID] [int] NOT NULL,  [_When] datetime ,  [FilePath] [nvarchar](MAX) ,  [Counts] [nvarchar](512) , " +
                                        " [FileServer] [nvarchar](256) ," +
                                        "  [Compliance] [nvarchar](MAX) ,  [RiskLevel] bigint , " +
                                        " [MonetaryValue] bigint ," +
                                        "  [LastAccessedTime] datetime )End";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ObjDisClassification.WriteErrorLog("Table Name : ServerDetails  " + ex.Message, "", LogFolderpath, false, true);
                                    isSuccess = false;
                                }

                                try
                                {
                                    tableName = "GRAPH_TEMP3";
                                    sqlComm.CommandText = ""
                                                                          + " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + tableName + "')" +
                                        "   begin " +
                                        "CREATE TABLE [dbo].[" + tableName + "](" +
                                        "   [ID] [int] NOT NULL,  [_When] datetime ,  [FilePath] [nvarchar](MAX) ,  [ClassificationType] [nvarchar](MAX) ," +
                                        "  [Counts] [int] ," +
                                        "  [FileServer] [nvarchar](256) ," +
                                        "  [Compliance] [nvarchar](MAX) ,  [RiskLevel] bigint , " +
                                        " [MonetaryValue] bigint ," +
                                        "  [LastAccessedTime] datetime )End";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ObjDisClassification.WriteErrorLog("Table Name : ServerDetails  " + ex.Message, "", LogFolderpath, false, true);
                                    isSuccess = false;
                                }

                                try
                                {
                                    // The drop is wrapped in a T-SQL TRY with an empty CATCH, so a
                                    // missing function is not an error, and the function is
                                    // defined fresh on every call.
                                    sqlComm.CommandText = ""
                                                                          + "BEGIN TRY  \r\n" +
                                        "DROP FUNCTION [dbo].[Split]; \r\n" +
                                        "END TRY \r\n" +
                                        "BEGIN CATCH \r\n" +
                                        "END CATCH ;";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ObjDisClassification.WriteErrorLog("Table Name : ServerDetails  " + ex.Message, "", LogFolderpath, false, true);
                                    isSuccess = false;
                                }

                                try
                                {
                                    // Sent as its own command because CREATE FUNCTION must be the
                                    // only statement in its batch. Split cuts a string on a
                                    // three-character delimiter and skips empty slices; for
                                    // example, 'a ; b' with ' ; ' gives the rows a and b.
                                    sqlComm.CommandText = ""
                                    + "CREATE FUNCTION [dbo].[Split] (@String VARCHAR (MAX), @Delimiter CHAR (3)) " +
                                    "\r\nRETURNS @results TABLE (items VARCHAR (MAX)) \r\n" +
                                    "AS \r\nBEGIN \r\nDECLARE @index   INT \r\nDECLARE @slice   VARCHAR (8000) \r\n" +
                                    "SELECT @index = 1 \r\nIF len (@String) < 1 OR @String IS NULL \r\nRETURN \r\n" +
                                    "WHILE @index != 0 \r\nBEGIN \r\nSET @index = charindex (@Delimiter, @String) \r\nIF @index != 0 " +
                                    "\r\nSET @slice = left (@String, @index - 1) \r\nELSE \r\nSET @slice = @String \r\nIF (len (@slice) > 0) \r\nINSERT INTO @results (Items) " +
                                    "\r\nVALUES (@slice) \r\nIF @index != 0 \r\nSET @String = right (@String, len (@String) - (@index + 2) ) " +
                                    "\r\nELSE \r\nSET @String = right (@String, len (@String) - @index) \r\nIF len (@String) = 0 \r\nBREAK " +
                                    "\r\nEND \r\nRETURN \r\nEND ;";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ObjDisClassification.WriteErrorLog("Table Name : Graph Function  " + ex.Message, "", LogFolderpath, false, true);
                                    isSuccess = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("CreateDestinationDB 2 " + ex.Message, "", LogFolderpath, false, true);
                isSuccess = false;
            }
            return isSuccess;

        }
        /// <summary>
        /// Reads one cache file. Records end with &lt;/ps&gt;, and each one is deserialized into a
        /// PatternCollection and turned into one upsert statement. Every time 100 statements pile
        /// up, they run on the given command. The remaining text is returned, or null on any
        /// failure, and serverName is set to the server of the last record read.
        /// </summary>
        private string GetQuery(string cacheFilePath, SqlCommand sqlComm, ref string serverName)
        {
            // A missing file, for example one removed after it was queued, returns null, so the
            // caller neither executes anything nor deletes anything.
            if (!File.Exists(cacheFilePath))
            {
                return null;
            }

            string qry = string.Empty;
            int counter = 1;

            try
            {
                // Splitting removes the </ps> terminators, and each record gets its terminator
                // back below. The text after the last terminator is only line breaks and is
                // skipped.
                string[] records = File.ReadAllText(cacheFilePath).Split( new [] { "</ps>" }, StringSplitOptions.None);
                foreach (string record in records)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PatternCollection));
                    string strxml = record;
                    // Only CR and LF characters are trimmed from both ends, so the separators
                    // between records do not reach the XML parser.
                    strxml = strxml.Trim(Environment.NewLine.ToCharArray());
                    if (!string.IsNullOrEmpty(strxml))
                    {
                        strxml = strxml + "</ps>";
                        // The ampersand must be escaped first. Otherwise the & inside the entities
                        // added next would be escaped again; for example, a quote would end up as
                        // &amp;quot; instead of &quot;.
                        strxml = strxml.Replace("&", "&amp;");
                        strxml = strxml.Replace("%", "&#37;");
                        strxml = strxml.Replace("\"", "&quot;");
                        strxml = strxml.Replace("'", "&apos;");

                        using (StringReader reader = new StringReader(strxml))
                        {
                            PatternCollection pc = (PatternCollection)serializer.Deserialize(reader);
                            if (pc != null)
                            {
                                // Records carry their own server name. The caller uses the value
                                // from the last record, and an empty value keeps the leftover
                                // statements from running.
                                serverName = pc.ServerName;
                                foreach (string sqlQuery in GetQuery(pc))
                                {

                                    // The counter starts at 1, so a batch runs once the 100th
                                    // statement is added. For example, 250 records run two batches
                                    // of 100, and the last 50 are returned to the caller.
                                    qry = qry + sqlQuery + Environment.NewLine;
                                    counter++;
                                    if (counter > 100)
                                    {
                                        sqlComm.CommandText = qry;
                                        try {
                                            sqlComm.ExecuteNonQuery();
                                            sqlComm.CommandText = string.Empty;
                                            qry = string.Empty;
                                            counter = 1;
                                        }catch(Exception ex)
                                        {
                                            ObjDisClassification.WriteErrorLog("GetQuery Catch : Error 1 : Query -> " + sqlComm.CommandText + "    Error Message : " + ex.Message, "", LogFolderpath, false, true);
                                            // Rethrown so that the outer catch returns null and
                                            // the caller keeps the file.
                                            throw;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("GetQuery Catch : Error 2 : " + ex.Message, "", LogFolderpath, false, true);
                // Null tells the caller the file's records were not all read and sent, so it keeps the file.
                qry = null;
            }
            return qry;
        }

        /// <summary>
        /// Folds every pattern of one file into a single upsert keyed by path. Counts, risk and
        /// monetary values are summed, weighted by each pattern's count. Exactly one statement is
        /// yielded, and exceptions surface when the caller enumerates it.
        /// </summary>
        private IEnumerable<string> GetQuery(PatternCollection patterns)
        {
            DateTime time = DateTime.Now;
            long count = 0;
            long monetaryValue = 0;
            long riskLevel = 0;
            string templateName = "";
            string rawTemplate = "";
            string strcount = "";
            string strMV = "";
            string strRL = "";
            List<string> distinctTemplates = new List<string>();
            List<string> templates = new List<string>();
            char[] separators = new char[] { ';', ' ' };

            foreach (PatternDDC pattern in patterns.Patterns)
            {
                // Weighted sums: patterns with counts 3 and 2 and risk levels 4 and 10 give count
                // 5 and riskLevel 3×4 + 2×10 = 32. Monetary values are converted with
                // Convert.ToInt32 before they are multiplied.
                count += pattern.Count;
                monetaryValue += pattern.Count * Convert.ToInt32(pattern.MonetaryValue);
                riskLevel += pattern.Count * pattern.RiskLevel;
                templateName += " ; " + pattern.Name;
                strcount += " ; " + pattern.Count.ToString();
                strMV += " ; " + pattern.MonetaryValue;
                strRL += " ; " + pattern.RiskLevel.ToString();

                // Template lists are comma-separated per pattern, and they are merged here so
                // duplicates across patterns can be removed below.
                templates.AddRange(pattern.Templates.Split(','));
                rawTemplate += ";" + pattern.Templates;
            }

            distinctTemplates.AddRange(templates.Distinct());

            // Each list was built with a leading " ; ". TrimStart removes leading semicolons and
            // spaces, so " ; A ; B" becomes "A ; B".
            templateName = templateName.TrimStart(separators);
            strcount = strcount.TrimStart(separators);
            strMV = strMV.TrimStart(separators);
            strRL = strRL.TrimStart(separators);
            // The value stored as Compliance is the distinct templates in first-seen order, joined
            // with " ; ". For example, "x,y" and "y,z" give "x ; y ; z".
            rawTemplate = string.Join(" ; ", distinctTemplates);

            // The row identity combines the path and the server name, so the same path on two
            // servers produces two rows.
            var filePath = patterns.FilePath + patterns.ServerName;
            var filePathLength = filePath.Length;
            // MD5 gives 32 lowercase hex characters. An empty result means hashing failed, and the
            // AES Base64 text is used instead. Either value is cut to 400 characters to fit
            // FilePathChecksum.
            var filePathChecksum = MD5Hash(filePath);

            if (string.IsNullOrEmpty(filePathChecksum))
                filePathChecksum = GetHashForFIPS(filePath);
            if(filePathChecksum.Length > 400)
                filePathChecksum = filePathChecksum.Substring(0, 400);

            // Insertion time in the form yyyyMMdd HH:mm:ss, with every part zero-padded to two
            // digits.
            string timestamp = string.Format("{0}{1}{2} {3}:{4}:{5}", time.Year.ToString(), time.Month.ToString("00"), time.Day.ToString("00"), time.Hour.ToString("00"), time.Minute.ToString("00"), time.Second.ToString("00"));

            // Both times arrive as six underscore-separated parts and are rebuilt in the same
            // yyyyMMdd HH:mm:ss form. Fewer than six parts throws, and GetQuery then returns null
            // for the whole file.
            string[] splitLastModificationTime = patterns.LastModificationTime.Split('_');
            string LastModificationTime = string.Format("{0}{1}{2} {3}:{4}:{5}", splitLastModificationTime[0], splitLastModificationTime[1], splitLastModificationTime[2], splitLastModificationTime[3], splitLastModificationTime[4], splitLastModificationTime[5]);
            string[] splitLastAccessedTime = patterns.LastAccessedTime.Split('_');
            string LastAccessedTime = string.Format("{0}{1}{2} {3}:{4}:{5}", splitLastAccessedTime[0], splitLastAccessedTime[1], splitLastAccessedTime[2], splitLastAccessedTime[3], splitLastAccessedTime[4], splitLastAccessedTime[5]);

            // The format arguments map by position. {0} is the modified time, {1} the path, {2}
            // the pattern names, {3} the weighted risk, {5} the insertion time, {6} the server,
            // {7} the accessed time, {8} the profile, {11} the confidence, {12} to {13} the money
            // and count, {14} the templates, {15} to {16} the checksum and length, and {17} the
            // per-pattern counts. String values have their single quotes doubled for the N''
            // literals. The TRY blocks with empty CATCH hide errors from a single row.
            string Query = string.Format(@"if exists (select FilePath from RiskAnalysis where FilePathChecksum = N'{15}' and FilePathLength = {16} and FilePath = N'{1}')
                        begin
                            Begin try
    	                        update RiskAnalysis set _when = {0} , ClassificationType = N'{2}', RiskLevel = {3},InsertionTime = N'{5}', LastAccessedTime =N'{7}',
                                                         ProfileID = {8},Confidence= N'{11}',MonetaryValue= {12},Count= {13},Compliance=N'{14}',FilePathChecksum = N'{15}',
                                                         FilePathLength = {16}, ReservedStr1 = N'{17}' where FilePathChecksum = N'{15}' and FilePathLength = {16} and FilePath = N'{1}'
                            end try
                            begin catch
                            end catch
                        end
                        else
                        begin 
                            begin try
                                Insert Into [RiskAnalysis] (_When, FilePath, ClassificationType, RiskLevel, DataOwner, InsertionTime, FileServer, LastAccessedTime,
                                                    ProfileID,Confidence,MonetaryValue,Count,Compliance,FilePathChecksum,FilePathLength,ReservedStr1)
                                        Values ({0}, N'{1}', N'{2}', {3}, N'{4}', N'{5}', N'{6}', N'{7}', {8}, N'{11}', {12},{13},N'{14}',N'{15}',{16},N'{17}');
                            end try
                            begin catch
                            end catch
                        end", (LastModificationTime == "NULL" ? LastModificationTime : "'" + LastModificationTime.Replace("'", "''") + "'"), patterns.FilePath.Replace("'", "''"), templateName.Replace("'", "''"), riskLevel.ToString(), "",
                                    timestamp.Replace("'", "''"), patterns.ServerName.Replace("'", "''"), LastAccessedTime.Replace("'", "''"), patterns.ProfileId, LastAccessedTime.Replace("'", "''"), patterns.ProfileId, "Low", monetaryValue, count, rawTemplate.Replace("'", "''"), filePathChecksum.Replace("'", "''"), filePathLength, strcount) + ";";

            yield return Query;
        }

        /// <summary>
        /// Returns lowercase hex of the MD5 of the UTF-8 bytes. If creating the provider or hashing
        /// throws, the builder is still empty and an empty string is returned, which GetQuery
        /// treats as a signal to fall back.
        /// </summary>
        public  string MD5Hash(string input)
        {
            // Use input string to calculate MD5 hash
            StringBuilder sb = new StringBuilder();
            try
            {
                var md5Hasher = new MD5CryptoServiceProvider();
                var data = md5Hasher.ComputeHash(new System.Text.UTF8Encoding().GetBytes(input));
                for (int i = 0; i < data.Length; i++)
                {
                    // x2 writes each byte as two lowercase hex digits, so 16 bytes give 32
                    // characters.
                    sb.Append(data[i].ToString("x2"));
                }
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("MD5Hash Catch : Error : " + ex.Message, "", m_DllFolderPath, false, true);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Fallback checksum used when MD5Hash returns empty. The input is encrypted with AES under
        /// the fixed key and IV below, and the bytes come back as Base64. Any exception is
        /// swallowed and an empty string is returned.
        /// </summary>
        public string GetHashForFIPS(string input)
        {
            string str = "";
            try
            {
                var iv = "<AES_IV_BASE64>";
                var key = "<AES_KEY_BASE64>";

                byte[] keyBytes = Convert.FromBase64String(key);
                byte[] ivBytes = Convert.FromBase64String(iv);

                using (Aes aes = new AesCryptoServiceProvider())
                {
                    CommonTask objCommonTask = new CommonTask();
                    str = Convert.ToBase64String(objCommonTask.EncryptStringToBytes_Aes(input, keyBytes, ivBytes));
                }
            }
            catch { };
            return str;
        }

        private bool ReadDBInfo()
        {
            bool blnOperationStatus = false;
            try
            {
                string[] DBInfoData = File.ReadAllLines(m_DllFolderPath + "\\dbinfo.dat", Encoding.Unicode);
                if (DBInfoData.Length > 5)
                {
                    m_DBInfo = new DataAccessLayer.DatabaseInfo();
                    m_DBInfo.ServerName = DBInfoData[1];
                    m_DBInfo.WindowsAuthentication = true;

                    if (int.Parse(DBInfoData[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = DBInfoData[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(DBInfoData[4]);
                    }
                    m_DBInfo.DatabaseName = DBInfoData[5];
                    blnOperationStatus = true;
                }
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("ReadDBInfo Catch : Error : " + ex.Message, "", m_DllFolderPath, false, true);
            }
            return blnOperationStatus;
        }
        /// <summary>
        /// Parses DBConnectionString, which holds element-style values in this order: server,
        /// database, user, password, integrated flag. It fills m_DBInfo the same way as the
        /// file-based overload.
        /// </summary>
        private bool ReadDBInfo(XMLManager.Profile ObjProfile)
        {
            bool blnOperationStatus = false;
            try
            {
                // Splitting on </ leaves each value at the end of a piece, after its last >. For
                // example, <S>srv</S><D>db</D> gives <S>srv and S><D>db, which yield srv and db.
                string[] strConArray = Regex.Split(ObjProfile.DBConnectionString.ToString(), @"</");
                string strDBSrvName = Regex.Split(strConArray[0], ">").LastOrDefault();
                string strDBName = Regex.Split(strConArray[1], ">").LastOrDefault();
                string strUserName = Regex.Split(strConArray[2], ">").LastOrDefault();
                string strPassword = Regex.Split(strConArray[3], ">").LastOrDefault();
                string strIntegrated = Regex.Split(strConArray[4], ">").LastOrDefault();

                // Index 4 is already read above, so a string with fewer than five values throws
                // there and is logged. In that case m_DBInfo is left unchanged.
                if (strConArray.Length > 3)
                {
                    m_DBInfo = new DataAccessLayer.DatabaseInfo();
                    m_DBInfo.ServerName = strDBSrvName;
                    m_DBInfo.WindowsAuthentication = true;

                    // As in the file overload, 0 selects SQL authentication with a decrypted
                    // password, and any other integer selects Windows authentication.
                    if (int.Parse(strIntegrated) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = strUserName;
                        m_DBInfo.Password = SysazoEncryption.DecryptString(strPassword);
                    }
                    m_DBInfo.DatabaseName = strDBName;
                    blnOperationStatus = true;
                }
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("ReadDBInfo Catch : Error : " + ex.Message, "", m_DllFolderPath, false, true);
            }
            return blnOperationStatus;
        }
        /// <summary>
        /// Only clears the loop flag. The worker finishes the file in progress, leaves the loop,
        /// and the completed handler sees the flag and does not restart it.
        /// </summary>
        public void StopInsertDataInSQL()
        {
            try
            {
                m_bIsThreadRunning = false;
            }
            catch (Exception ex)
            {
                ObjDisClassification.WriteErrorLog("StopInsertDataInSQL Catch : Error : " + ex.Message, "", m_DllFolderPath, false, true);
            }
        }
        #endregion
        #region Dispose
        // Track whether Dispose has been called.
        private bool disposed = false;

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            try
            {
                // Disposes the inner component once, then forces a collection and waits for
                // finalizers. It is also reached from EnumerateResidueDumps every 31 calls, and it
                // does not stop the worker.
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            { }
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag keeps repeated calls from disposing the component again.
            if (disposed)
                return;

            if (disposing)
            {
                // Free any other managed objects here.
                component.Dispose();
            }

            disposed = true;
        }

        #endregion

        /// <summary>
        /// The only resource released by Dispose(bool).
        /// </summary>
        private  System.ComponentModel.Component component = new System.ComponentModel.Component();
    }
}
