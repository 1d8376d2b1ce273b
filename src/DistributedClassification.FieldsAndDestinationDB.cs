/*
 * Holds the shared state of the distribution server's classification class and makes sure the
 * destination SQL Server database is ready. The state covers lock objects, failure tables,
 * file-extension lists, Linux/SSH connection settings and helper instances. CreateDestinationDB
 * takes the connection settings from m_DBInfo, reloading them if the server name is missing. It
 * first connects without a catalog to create the database if it is absent, then reconnects to that
 * database and creates the RiskAnalysis, tblErrorInfo and ServerDetails tables if they are absent.
 * Every failure is logged through WriteErrorLog and turns the boolean result false without
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using DataAccessLayer;
using DDEngine;
using Renci.SshNet;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        public int THREADCOUNT = 20;

        /// <summary>
        /// Each lock is a distinct readonly object, so holding one never blocks code that locks
        /// another, and the identity a lock statement needs cannot be swapped out.
        /// </summary>
        private readonly object Locker_TextReader = new object();
        private readonly object Locker_ScannedFilesCount = new object();
        private readonly object Locker_FileSizeCount = new object();
        private readonly object Locker_FileLog = new object();
        private readonly object Locker_FailedFilesCount = new object();
        private readonly object Locker_FailedDataTable = new object();
        private readonly object Locker_Tags = new object();
        private readonly object Locker_ReadToEnd = new object();
        private readonly object Locker_OCR = new object();

        /// <summary>
        /// Created with no connection string and never opened here; CreateDestinationDB builds its
        /// own short-lived connections instead.
        /// </summary>
        private System.Data.SqlClient.SqlConnection m_SqlConnection = new SqlConnection();
        private DataTable m_FailedDataTable = new DataTable();
        private DataTable m_FailedSQLiteTOMainDBDataTable = new DataTable();
        private DataTable m_TempFailedDataTable = new DataTable();
        /// <summary>
        /// Starts true, so any loop polling this flag runs until something sets it false.
        /// </summary>
        private bool m_bIsThreadRunning = true;
        private string m_DllFolderPath = "";
        private bool m_bSQLiteToMainDB = true;

        private List<FileInfo> FailedFiles = new List<FileInfo>();

        private List<string> NotSupportedFileExtention = new List<string>();
        private List<string> ImageFileExtention = new List<string>();
        private List<string> OCRFileExtention = new List<string>();
        private List<string> OCRImageFileExtention = new List<string>();

        public string m_LogFolderpath = "";
        public string ErrorString = "";

        private SQLiteHelper ObjSQLiteHelper = new SQLiteHelper();
        /// <summary>
        /// Starts non-null, so unless it is later set to null, the reload in CreateDestinationDB
        /// fires only when ServerName is null.
        /// </summary>
        private DatabaseInfo m_DBInfo = new DatabaseInfo();
        private DateTime dLastWriteTime = DateTime.Now;
        private string m_ProfileName = "";

        private PInvokeWin32Api m_PInvokeWin32Api = new PInvokeWin32Api();
        private LinuxExtAttribute m_LinuxExtAttribute = new LinuxExtAttribute();

        private string m_LinuxIP = "";
        private string m_LinuxUserWithDomainName = "";
        private string m_LinuxPassword = "";
        /// <summary>
        /// Default SSH port, matching the Renci.SshNet client this class references.
        /// </summary>
        private int m_LinuxPort = 22;
        private List<FSAShareInfo> m_IFSAShareInfo = new List<FSAShareInfo>();

        public string m_Extension = ".dag";

        public string m_ComponentType = "windows";

        public string m_FileServer = "";

        private List<string> m_DeleteRecord = new List<string>();
        private List<DeClassifyFiles> m_RemovableRecord = new List<DeClassifyFiles>();

        public string m_FolderTags = "<ps><p><n>Adhar Card</n><rl>1</rl><c>1</c></p></ps>";

        private System.ComponentModel.Component component = new System.ComponentModel.Component();

        public OCR ObjOCR = new OCR();
        private DDCRead ObjScanPDF = new DDCRead();
        public List<UnixShareInfo> m_UnixShareInfo = new List<UnixShareInfo>();

        private List<TempVsPattern> mappedList = new List<TempVsPattern>();

        #region Database Creation 
        /// <summary>
        /// Returns true only if no step threw. A failed step does not stop later ones: a
        /// database-creation error still lets table creation run against whatever database exists.
        /// </summary>
        private bool CreateDestinationDB()
        {
            bool bReturn = true;
            try
            {
                // Reloads connection settings before any connection string is built, because a
                // null ServerName would leave DataSource empty.
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    ReadDBInfo(m_ObjProfile);
                }

                // If the settings are still null after the reload, nothing is contacted and the
                // method returns true.
                if (m_DBInfo != null)
                {
                    try
                    {
                        // No InitialCatalog here, so the connection opens on the login's default
                        // database; this is required because the target database may not exist
                        // yet.
                        SqlConnectionStringBuilder objConBuilder = new SqlConnectionStringBuilder();
                        objConBuilder.DataSource = m_DBInfo.ServerName;
                        objConBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                        // With Windows authentication the credentials are blanked so only the
                        // integrated identity is used; otherwise UserName and Password come from
                        // m_DBInfo.
                        objConBuilder.UserID = m_DBInfo.WindowsAuthentication == true ? string.Empty : m_DBInfo.UserName;
                        objConBuilder.Password = m_DBInfo.WindowsAuthentication == true ? string.Empty : m_DBInfo.Password;

                        // Rewrites the builder's output. For example, a string ending "Integrated
                        // Security=True" becomes "...Integrated Security=SSPI;Connection
                        // TimeOut=300". The trailing semicolon is trimmed first so the appended
                        // 300-second connect timeout is not preceded by an empty pair.
                        using (SqlConnection objConnection = new SqlConnection(objConBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").TrimEnd(';') + ";Connection TimeOut=300"))
                        {
                            using (System.Data.SqlClient.SqlCommand objSQLCommand = new System.Data.SqlClient.SqlCommand())
                            {
                                objSQLCommand.Connection = objConnection;
                                // 180 seconds per statement, independent of the 300-second connect
                                // timeout above.
                                objSQLCommand.CommandTimeout = 180;
                                // A freshly constructed SqlConnection is closed, so this branch is
                                // always taken and the open and create run every call.
                                if (objConnection.State != ConnectionState.Open)
                                {
                                    objConnection.Open();
                                    // CREATE DATABASE cannot take a parameter, so the name is
                                    // passed as @DatabaseName and wrapped by QUOTENAME inside
                                    // dynamic SQL. IF NOT EXISTS makes a rerun a no-op.
                                    objSQLCommand.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.databases " +
                                        " WHERE name = @DatabaseName)   " +
                                        "BEGIN DECLARE @CreateSql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName) ; EXEC (@CreateSql) ; END";
                                    // A null DatabaseName is sent as an empty string, which the
                                    // EXISTS check and CREATE then receive as is.
                                    objSQLCommand.Parameters.AddWithValue("@DatabaseName", m_DBInfo.DatabaseName ?? string.Empty);

                                    objSQLCommand.ExecuteNonQuery();
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Logged and flagged, but execution falls through to the table-creation
                        // connection below.
                        WriteErrorLog("CreateDestinationDB 1 " + ex.Message, "", "", false, true);
                        bReturn = false;
                    }
                    // Same settings plus InitialCatalog, so the tables below are created inside
                    // the target database rather than the default one.
                    SqlConnectionStringBuilder objConBuilder1 = new SqlConnectionStringBuilder();
                    objConBuilder1.DataSource = m_DBInfo.ServerName;
                    objConBuilder1.InitialCatalog = m_DBInfo.DatabaseName;
                    objConBuilder1.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                    objConBuilder1.UserID = m_DBInfo.WindowsAuthentication == true ? string.Empty : m_DBInfo.UserName;
                    objConBuilder1.Password = m_DBInfo.WindowsAuthentication == true ? string.Empty : m_DBInfo.Password;

                    using (SqlConnection objConnection = new SqlConnection(objConBuilder1.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").TrimEnd(';') + ";Connection TimeOut=300"))
                    {
                        using (System.Data.SqlClient.SqlCommand objSQLCommand = new System.Data.SqlClient.SqlCommand())
                        {
                            objSQLCommand.Connection = objConnection;
                            objSQLCommand.CommandTimeout = 180;
                            // Again always true for a new connection. An exception from Open here
                            // is not caught by the per-table handlers and lands in the outer catch
                            // labelled "2".
                            if (objConnection.State != ConnectionState.Open)
                            {
                                objConnection.Open();
                                // Reused for each table: the name is spliced into the existence
                                // check, the CREATE statement and the primary-key name, e.g.
                                // PK_RiskAnalysis.
                                string strTableName = "";
                                try
                                {
                                    // The table and all four indexes are created only inside the
                                    // IF NOT EXISTS block, so editing the columns or indexes here
                                    // never alters an existing RiskAnalysis table. FilePath is
                                    // nvarchar(max) and cannot be an index key, so lookups go
                                    // through FilePathChecksum plus FilePathLength. The included
                                    // columns let such lookups return path and classification data
                                    // from the index alone. IGNORE_DUP_KEY = ON on the primary key
                                    // makes a duplicate Id insert get dropped with a warning
                                    // instead of failing the statement.
                                    strTableName = "RiskAnalysis";
                                    objSQLCommand.CommandText =
                                        " IF  NOT EXISTS (SELECT * FROM sys.tables " +
                                        " WHERE name = N'" + strTableName + "')    " +
                                        " begin CREATE TABLE [dbo].[" + strTableName + "](" +
                                        "    [Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                        " [_When][datetime] NULL, " +
                                        "    [FilePath]  [nvarchar](max) NOT NULL,  " +
                                        "   [ClassificationType]  [nvarchar](max) NULL,  " +
                                        "  [RiskLevel]  bigint NULL ,  " +
                                        "  [DataOwner] [nvarchar](256) NULL,  " +
                                        "  [InsertionTime]  [datetime] NULL,  " +
                                        "   [FileServer]  [nvarchar](256) NULL,  " +
                                        "  [LastAccessedTime]  [datetime] NULL,  " +
                                        "  [ProfileID]  [int] NULL,  " +
                                        "  [Confidence]  [nvarchar](max) NULL,  " +
                                        "  [MonetaryValue]  bigint NULL ,  " +
                                        "  [Count]  [int] NULL,  " +
                                        "  [Compliance]  [nvarchar](max) NULL,  " +
                                        "  [FilePathChecksum]  [nvarchar](400) NOT NULL,  " +
                                        "  [FilePathLength]  [int] NOT NULL, " +
                                        "     [ReservedStr1] [nvarchar](1024) NULL , " +
                                        "    [ReservedStr2] [nvarchar](400) NULL , " +
                                        "    [ReservedInt1] int NULL , " +
                                        "    [ReservedInt2] bigint NULL , " +
                                        "    [ReservedDateTime] datetime NULL , " +
                                        "     CONSTRAINT [PK_" + strTableName + "] PRIMARY KEY CLUSTERED  " +
                                        " ( [Id] ASC ) WITH   (PAD_INDEX = OFF, " +
                                        " STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, " +
                                        " ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) )  " +

                                        "  CREATE NONCLUSTERED INDEX [IDX_NCI_FILEPATHCHECKSUM] ON [dbo].[" + strTableName + "] " +
                                        " ( [FilePathChecksum] ASC, " +
                                        " [FilePathLength] ASC) INCLUDE(FilePath , ClassificationType , Confidence , Compliance) " +

                                        " CREATE NONCLUSTERED INDEX [IDX_NCI_RISKLEVEL] ON [dbo].[" + strTableName + "] ( [RiskLevel] ASC)" +

                                         " CREATE NONCLUSTERED INDEX [IDX_NCI_FILESERVER] ON [dbo].[" + strTableName + "] ([FileServer])  " +
                                           " CREATE NONCLUSTERED INDEX [IDX_NCI_MONETARYVALUE] ON [dbo].[" + strTableName + "] ([MonetaryValue])  " +

                                        "  END " +

                                        " " +
                                        " ";
                                    // Each table has its own try block, so an error creating one
                                    // table is logged and the next table is still attempted.
                                    objSQLCommand.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // The result turns false but the method continues, so callers
                                    // see one combined success flag rather than which table
                                    // failed.
                                    bReturn = false;
                                    WriteErrorLog("Table Name : RiskAnalysis  " + ex.Message, "", "", false, true);
                                }
                                try
                                {
                                    // Unlike RiskAnalysis, this primary key uses IGNORE_DUP_KEY =
                                    // OFF, so a duplicate key raises an error, and no secondary
                                    // indexes are created.
                                    strTableName = "tblErrorInfo";
                                    objSQLCommand.CommandText =
                                        " IF  NOT EXISTS (SELECT * FROM sys.tables " +
                                        " WHERE name = N'" + strTableName + "')    " +
                                        " begin CREATE TABLE [dbo].[" + strTableName + "](" +
                                        "    [Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                        " [ClassifierType] [nvarchar](50) NULL,  " +
                                        "  [AgentServer]  [nvarchar](1024) NULL,  " +
                                        "  [FilePath]  [nvarchar](4000) NULL,  " +
                                        "  [ErrorMessage]  [nvarchar](4000) NULL,  " +
                                        "  [ErrorTime]  [datetime] NULL,   " +
                                        "  [Criticality]  [nvarchar](50) NULL,  " +
                                        "  [FileServer]  [nvarchar](1024) NULL,  " +
                                        "  [ProfileID]  [int] NULL,  " +
                                        "     [ReservedInt1] int NULL , " +
                                        "    [ReservedInt2] int NULL , " +
                                        "    [ReservedStr1] [nvarchar](4000) NULL , " +
                                        "    [ReservedStr2] [nvarchar](4000) NULL , " +
                                        "     CONSTRAINT [PK_" + strTableName + "] PRIMARY KEY CLUSTERED  " +
                                        " ( [Id] ASC ) WITH   (PAD_INDEX = OFF, " +
                                        " STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, " +
                                        " ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)   ON [PRIMARY]) ON [PRIMARY] End";

                                    objSQLCommand.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    bReturn = false;
                                    WriteErrorLog("Table Name : tblErrorInfo  " + ex.Message, "", "", false, true);
                                }
                                try
                                {
                                    // The single column is both the data and the clustered key.
                                    // nvarchar(450) is at most 450 × 2 = 900 bytes, which fits SQL
                                    // Server's 900-byte clustered key limit; a longer column could
                                    // exceed it.
                                    strTableName = "ServerDetails";
                                    objSQLCommand.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.tables " +
                                        " WHERE name = N'" + strTableName + "')  " +
                                        " begin CREATE TABLE [dbo].[" + strTableName + "]( " +
                                        "  [FileServer] [nvarchar](450) NOT NULL, " +
                                        " CONSTRAINT [PK_" + strTableName + "] PRIMARY KEY CLUSTERED  " +
                                        " ( [FileServer] ASC ) WITH   (PAD_INDEX = OFF, " +
                                        " STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, " +
                                        " ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)   ON [PRIMARY]) ON [PRIMARY] End";
                                    objSQLCommand.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    bReturn = false;
                                    WriteErrorLog("Table Name : ServerDetails  " + ex.Message, "", "", false, true);
                                }

                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Catches anything outside the per-step handlers, such as ReadDBInfo throwing, or
                // building or opening the second connection failing.
                bReturn = false;
                WriteErrorLog("CreateDestinationDB 2 " + ex.Message, "","",false,true);
            }
            // False if any logged step failed. True also covers the case where m_DBInfo stayed
            // null and nothing was attempted.
            return bReturn;
        }
        #endregion
    }
}
