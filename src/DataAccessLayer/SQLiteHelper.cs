using System;
using System.Data.SQLite;
using System.IO;
using DistributionServer;

namespace DataAccessLayer
{
    /// <summary>
    /// The local queue of failure rows: one SQLite file per profile, holding tblErrorInfo with the
    /// columns of the in-memory failed table in the same order. Writes go through one connection
    /// and its open transaction; reads use a connection of their own, so they see committed rows
    /// only. The scan threads and the transfer thread share one helper, so every call on the
    /// connection is serialized.
    /// </summary>
    public class SQLiteHelper
    {
        private readonly object m_Locker = new object();
        private SQLiteConnection m_Connection;
        private SQLiteTransaction m_Transaction;
        private string m_ConnectionString = "";

        /// <summary>
        /// Opens folder\profileName.sqlite, creating the file and its table when absent.
        /// </summary>
        public void CreateDataBase(string folder, string profileName, ref ErrorDetail objErrorDetail)
        {
            lock (m_Locker)
            {
                try
                {
                    CloseConnection();
                    // SQLite opens the file itself, so the path is given in this system's form.
                    string strPath = (folder.TrimEnd('\\') + "\\" + profileName + ".sqlite").Replace('\\', Path.DirectorySeparatorChar);
                    m_ConnectionString = "Data Source=" + strPath;
                    m_Connection = new SQLiteConnection(m_ConnectionString);
                    m_Connection.Open();
                    using (SQLiteCommand objCommand = new SQLiteCommand("CREATE TABLE IF NOT EXISTS tblErrorInfo (Id INTEGER, ClassifierType TEXT, AgentServer TEXT, FilePath TEXT, ErrorMessage TEXT, ErrorTime TEXT, Criticality TEXT, FileServer TEXT, ProfileId INTEGER, Reserve0 INTEGER, Reserve1 INTEGER, Reserve2 TEXT, Reserve3 TEXT)", m_Connection))
                    {
                        objCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    objErrorDetail.bIsSuccess = false;
                    objErrorDetail.strErrorMessage = ex.Message;
                }
            }
        }

        public void BeginTransaction()
        {
            lock (m_Locker)
            {
                if (m_Connection != null && m_Transaction == null)
                {
                    m_Transaction = m_Connection.BeginTransaction();
                }
            }
        }

        public void CommitTransaction()
        {
            lock (m_Locker)
            {
                if (m_Transaction != null)
                {
                    m_Transaction.Commit();
                    m_Transaction.Dispose();
                    m_Transaction = null;
                }
            }
        }

        public void CloseConnection()
        {
            lock (m_Locker)
            {
                if (m_Transaction != null)
                {
                    m_Transaction.Dispose();
                    m_Transaction = null;
                }
                if (m_Connection != null)
                {
                    m_Connection.Close();
                    m_Connection = null;
                }
            }
        }

        /// <summary>
        /// Inserts one row from a VALUES list that the caller has built and escaped.
        /// </summary>
        public void InsertIntoDb(string table, string values)
        {
            lock (m_Locker)
            {
                using (SQLiteCommand objCommand = new SQLiteCommand("INSERT INTO " + table + " VALUES (" + values + ")", m_Connection, m_Transaction))
                {
                    objCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads up to count committed rows from start on, oldest first; mode "limit" pages the
        /// rows, anything else reads them all. The reader closes its own connection.
        /// </summary>
        public SQLiteDataReader GetDataFromSQLite(string table, int start, int count, string mode)
        {
            SQLiteConnection objConnection = new SQLiteConnection(m_ConnectionString);
            objConnection.Open();
            SQLiteCommand objCommand = new SQLiteCommand("SELECT * FROM " + table + " ORDER BY rowid" + (mode == "limit" ? " LIMIT @count OFFSET @start" : ""), objConnection);
            objCommand.Parameters.AddWithValue("@count", count);
            objCommand.Parameters.AddWithValue("@start", start);
            return objCommand.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Deletes the count oldest rows, the ones just sent. They are on the central database now,
        /// so an open transaction is committed and begun again: the next read no longer sees them.
        /// </summary>
        public void DeleteDataFromSQLite(string table, int count)
        {
            lock (m_Locker)
            {
                using (SQLiteCommand objCommand = new SQLiteCommand("DELETE FROM " + table + " WHERE rowid IN (SELECT rowid FROM " + table + " ORDER BY rowid LIMIT @count)", m_Connection, m_Transaction))
                {
                    objCommand.Parameters.AddWithValue("@count", count);
                    objCommand.ExecuteNonQuery();
                }
                if (m_Transaction != null)
                {
                    CommitTransaction();
                    BeginTransaction();
                }
            }
        }
    }
}
