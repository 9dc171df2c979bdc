/*
 * Wraps one SQLite connection. CreateDataBase makes a new file, opens it and builds the scan
 * tables, while OpenDatabase only opens a file. Callers then insert rows or read through
 * ExecuteAndRetrieveData, and bracket batches with BeginTransaction and CommitTransaction. Most
 * failures are caught and their messages appended to m_strError rather than thrown, so callers
 * learn of errors through GetError. The connection, command, transaction and reader live in fields
 * shared by all methods, so one of the two open methods must run before any insert, query or
 * transaction.
 */
using System;
using System.IO;
using System.Data.SQLite;

namespace TordaTor
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
    // CLASS : SQLiteHelper
    // PURPOSE : Encapsulates the low level SQLite calls
    //////////////////////////////////////////////////////////////////////////////////////////////////////////////////
    class SQLiteHelper : IDisposable
    {
        private SQLiteConnection sql_con;
        /// <summary>
        /// Shared by ExecuteQuery, which disposes it after each statement, and by
        /// ExecuteAndRetrieveData, which leaves it alive because its reader depends on it.
        /// </summary>
        private SQLiteCommand sql_cmd;
        private SQLiteTransaction sql_transact;
        /// <summary>
        /// Holds the reader last handed out; the next query replaces it without closing it.
        /// </summary>
        private SQLiteDataReader sql_DataReader;
        /// <summary>
        /// Gains one line per caught exception and is never cleared.
        /// </summary>
        string m_strError = "";

        public void Dispose()
        {
            Dispose(true);
            // Pending finalizers finish first, then this object's finalizer is suppressed so
            // Dispose(false) cannot run later.
            System.GC.WaitForPendingFinalizers();
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // sql_con is null if no database was ever created or opened
            if (disposing && sql_con != null)
            {
                sql_con.Dispose();
            }
        }

        ~SQLiteHelper()
        {
            Dispose(false);
        }

        private void SetConnection(string dbName)
        {
            try
            {
                if (!File.Exists(dbName))
                {
                    File.Delete(dbName);
                }

                // Create a new db file with final name
                SQLiteConnection.CreateFile(dbName);
                // The connection is only built here; OpenConnection opens it later, so a bad path
                // surfaces there.
                sql_con = new SQLiteConnection("Data Source=" + dbName + ";Version=3;New=False;Compress=True;");
            }
            catch (FileLoadException e)
            {
                m_strError += e.Message + "\n";
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows; a failure is recorded in m_strError and not
        /// thrown.
        /// </summary>
        private Boolean ExecuteQuery(string txtQuery)
        {
            try
            {
                using (sql_cmd = sql_con.CreateCommand())
                {
                    sql_cmd.CommandText = txtQuery;
                    sql_cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }

            return true;
        }

        private void CreateTable()
        {
            // Each statement runs on its own through ExecuteQuery, so one that fails, such as a
            // CREATE on a table that already exists, is recorded while the rest still run.
            // InsertIntoDb gives no column list, so callers must supply values in exactly these
            // column orders: 19 for the main table, 13 for the share table and 4 for
            // tblOBJECTNTFS.
            try
            {
                // Create dos table
                string CreateQueryMAIN = "CREATE TABLE PER_SEC_MAIN_FSA_VER2017 ( \r\n\t\t\t\tObjectPath TEXT,\r\n\t\t\t\tObjectClass INT,\r\n\t\t\t\tScanTime TEXT,\r\n\t\t\t\tLastAccess TEXT,\r\n\t\t\t\tbEveryone TEXT,\r\n\t\t\t\tInheritenceBroken TEXT,\r\n\t\t\t\tServerName TEXT,\r\n\t\t\t\tOwner TEXT,\r\n\t\t\t\tNTSecurity TEXT,\r\n\t\t\t\tInheritedFrom TEXT,\r\n\t\t\t\tScanName TEXT,\r\n\t\t\t\tObjectSize BIGINT,\r\n\t\t\t\tReserve1 TEXT,\r\n\t\t\t\tReserve2 TEXT,\r\n\t\t\t\tReserve3 TEXT,\r\n\t\t\t\tReserveMax1 TEXT,\r\n\t\t\t\tReserveMax2 TEXT,\r\n\t\t\t\tReserveInt1 INT,\r\n\t\t\t\tReserveInt2 INT)";

                ExecuteQuery(CreateQueryMAIN);

                // Create index
                string indexCreate = "CREATE INDEX path_index ON PER_SEC_MAIN_FSA_VER2017 (ObjectPath)";

                ExecuteQuery(indexCreate);

                var Share_Perm_Query = "CREATE TABLE PER_SEC_SHARE_PER_VER2017 ( \r\n\t\t\t\t\t    ShareName TEXT,\r\n\t\t\t\t\t    ScanTime TEXT,\r\n\t\t\t\t\t    ServerName TEXT,\r\n\t\t\t\t\t    ShareSecurity TEXT,\r\n\t\t\t\t\t    ScanName TEXT,\r\n\t\t\t\t\t    LogicalPath TEXT,\r\n\t\t\t\t\t    Reserve1 TEXT,\r\n\t\t\t\t\t    Reserve2 TEXT,\r\n\t\t\t\t\t    Reserve3 TEXT,\r\n\t\t\t\t\t    ReserveMax1 TEXT,\r\n\t\t\t\t\t    ReserveMax2 TEXT,\r\n\t\t\t\t\t    ReserveInt1 INT,\r\n\t\t\t\t\t    ReserveInt2 INT)";

                ExecuteQuery(Share_Perm_Query);

                // Create index
                string indexCreate_Share = "CREATE INDEX share_index ON PER_SEC_SHARE_PER_VER2017 (ShareName)";

                ExecuteQuery(indexCreate_Share);

                /////////////////////////////////////////////////////////////////////////////////////////////
                // Create one more table to keep populated ntfs files info. it is put in one table and not out 
                // in the schema, mainly because their count is very small
                //////////////////////////////////////////////////////////////////////////////////////////////
                string CreateQueryNtfs = "CREATE TABLE tblOBJECTNTFS (\r\n\t\t\t\t\t    ID INT, \r\n\t\t\t\t\t    CheckSum INT, \r\n\t\t\t\t\t    Length INT, \r\n\t\t\t\t\t    Descriptor TEXT)";
                ExecuteQuery(CreateQueryNtfs);
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        private Boolean OpenConnection()
        {
            try
            {
                sql_con.Open();
                ExecuteQuery("PRAGMA synchronous = off;PRAGMA journal_mode = MEMORY; ");
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
                return false;
            }
            return true;
        }

        public void CloseConnection()
        {
            try
            {
                sql_con.Close();
                // Clearing the pools releases pooled handles so that the file is not held after
                // closing.
                SQLiteConnection.ClearAllPools();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        /// <summary>
        /// Returns true once all three steps run without an exception reaching this method; errors
        /// those steps catch themselves appear only in GetError.
        /// </summary>
        public Boolean CreateDataBase(string dbName)
        {
            Boolean bRet = false;

            try
            {
                // Create Sqlite database and open connection
                SetConnection(dbName);

                // Open connection
                OpenConnection();

                // Create default tables
                CreateTable();

                bRet = true;
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
            
            return bRet;
        }

        /// <summary>
        /// No tables are created here; the result is whatever OpenConnection returns.
        /// </summary>
        public Boolean OpenDatabase(string dbName)
        {
            Boolean bRet = false;

            try
            {
                sql_con = new SQLiteConnection("Data Source=" + dbName + ";Version=3;New=False;Compress=True;");
                bRet = OpenConnection();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }

            return bRet;
        }

        // insert statement without enclosing '(' & ')'
        public void InsertIntoDb(string strTableName, string strColValues)
        {
            string insertSQL = "INSERT into " + strTableName + " VALUES ( " + strColValues + " )";
            ExecuteQuery(insertSQL);
        }

        // commit the current transaction
        internal void CommitTransaction()
        {
            try
            {
                // Requires an earlier BeginTransaction on this connection; without one, the
                // exception is recorded and nothing is committed.
                sql_transact.Commit();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }

        }

        // begin a transaction
        internal void BeginTransaction()
        {
            try
            {
                sql_transact = sql_con.BeginTransaction();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }

        }

        // insert a descriptor, with its id, checksum and length, into tblOBJECTNTFS
        internal void InsertNtfsDescriptor(int nId, uint iNTFSCheckSum, int iNTFSLength, string strSecurityDescriptor)
        {

            string TableName = "tblOBJECTNTFS";
            // Create Statement
            string TableValues = nId.ToString() + "," + iNTFSCheckSum.ToString() + "," + iNTFSLength.ToString() + ",'" + (strSecurityDescriptor ?? "").Replace("'", "''") + "'";

            // Insert into database
            InsertIntoDb(TableName, TableValues);
        }

        internal string GetError()
        {
            return m_strError;
        }


        /// <summary>
        /// Returns a reader whose command stays undisposed while reading goes on, or null after
        /// recording the error, so callers must check for null.
        /// </summary>
        internal SQLiteDataReader ExecuteAndRetrieveData(string strQuery)
        {
            try
            {
                // first nullify if any existing instance
                sql_DataReader = null;

                sql_cmd = sql_con.CreateCommand();
                sql_cmd.CommandText = strQuery;

                // return the data reader
                sql_DataReader = sql_cmd.ExecuteReader();

                return sql_DataReader;
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }

            return null;
        }
    }
}
