/*
 * Keeps one SqlClient connection to a SQL Server and uses it to set up and fill a database of
 * file-system scan results: scans, servers, shares, folders, files, owners and NTFS descriptors. A
 * constructor opens the connection. With a database name it connects into that database; without
 * one it connects at server level, so that CreateDatabase can create the database and switch the
 * connection into it. CreateFSATables then creates the tables, indexes and stored procedures that
 * the other methods call by name. During a scan, the id methods run get-or-create procedures that
 * each return one integer, UpdateShareMainTable writes share rows, and CreateDataTable builds
 * folder and file rows in memory that SQLBulkInsertion then copies into tblFolder and tblFile.
 * Most failures surface as false or -1, with the exception message kept in m_strErrMsg; the
 * constructors and CreateFSATables give the caller no result.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace TordaTor
{
    // wrapper class for SQL DB communication
    class CSqlDataBase
    {

        #region Private Variables

        private bool m_bIntegratedSecurity; // flag for authentication for SQL login
        /// <summary>
        /// The single connection that every command, scalar lookup and bulk copy in this class runs
        /// on. Either constructor opens it, and CreateDatabase switches its current database in
        /// place rather than opening a new connection.
        /// </summary>
        private SqlConnection m_SecuritySqlConnection;

        private String m_strDatabaseName="";  // Database Name
        private String m_strDataBaseServerIP = ""; // Database Server name or IP Address
		private String m_strUserName = ""; // name to login to database
		private String m_strPassword = ""; // password to login to database
	    /// <summary>
	    /// Each method that catches exceptions clears this first and stores the exception message
	    /// on failure, so it describes only the latest such call. CreateFSATables and
	    /// CreateDataTable leave it untouched.
	    /// </summary>
	    private String m_strErrMsg	= ""; // error string storage

        /// <summary>
        /// Only ExecuteQuery takes this lock, so concurrent ExecuteQuery calls run one at a time on
        /// the shared connection. The scalar lookups, the bulk copy and the schema setup run
        /// without it.
        /// </summary>
        private Object lockThis = new Object(); //to solve problem of writing a number by two threads together in Windows 7

        #endregion

        #region Constructors

        // Use this constructor for connecting to an existing database
		public CSqlDataBase(String strDatabaseName, String strDataBaseServerIP, String strUserName, String strPassword, bool bIntegratedSecurity)
		{
			// All settings are stored in fields before the connection is opened, because
			// OpenDataBaseConnection reads them from the fields and takes no parameters.
			m_strDatabaseName = strDatabaseName;
			m_strDataBaseServerIP = strDataBaseServerIP;
			m_strUserName = strUserName;
			m_strPassword = strPassword;
            m_bIntegratedSecurity = bIntegratedSecurity;

            // The bool result is dropped. A failed open still leaves a constructed object with the
            // reason in m_strErrMsg, and later commands on the unopened or missing connection then
            // fail.
            OpenDataBaseConnection();
		}

        // Use this constructor for creating connection without database name 
        public CSqlDataBase(String strDataBaseServerIP, String strUserName, String strPassword, bool bIntegratedSecurity)
        {
            // m_strDatabaseName stays empty here, so MakeSQLConnection sets no Initial Catalog and
            // the connection lands in the login's default database. CreateDatabase later creates
            // the target database and switches to it.
            m_strDataBaseServerIP = strDataBaseServerIP;
            m_strUserName = strUserName;
            m_strPassword = strPassword;
            m_bIntegratedSecurity = bIntegratedSecurity;

            // As with the other constructor, the open result is discarded and only m_strErrMsg
            // records a failure.
            MakeSQLConnection();
        }
        #endregion

        #region Public Methods

        // Open database connection
        private bool OpenDataBaseConnection()
		{
			// Clearing first means that a successful open leaves no stale message from an earlier
			// call.
			m_strErrMsg = "";
            try
            {

                // Example: database Scans on server srv01 with a SQL login gives Data Source=srv01
                // and Initial Catalog=Scans, plus User ID and Password. With integrated security
                // the login fields are left unset, and the Windows identity of the running process
                // is used.
                SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder();
                cs.InitialCatalog = m_strDatabaseName;
                cs.DataSource = m_strDataBaseServerIP;
                // The flag selects exactly one authentication mode, so the stored user name and
                // password are ignored whenever integrated security is on.
                if (m_bIntegratedSecurity)
                {
                    cs.IntegratedSecurity =true; 
                }
                else
                {
                    cs.UserID = m_strUserName;
                    cs.Password = m_strPassword;
                }

                string connectionString = cs.ConnectionString;

                // The builder writes the flag as Integrated Security=True, and Replace rewrites
                // that exact text to the SSPI spelling, which SqlClient accepts as the same
                // setting. Replace is case-sensitive, so it depends on the builder producing
                // exactly that text.
                if (cs.IntegratedSecurity)
                {
                    connectionString = connectionString.Replace("Integrated Security=True","Integrated Security=SSPI");
                }

                // The new SqlConnection replaces the field before Open runs. If Open throws, the
                // field holds this unopened connection rather than the previous one or null.
                m_SecuritySqlConnection = new SqlConnection(connectionString);
                m_SecuritySqlConnection.Open();

            }
            catch (Exception e)
            {
                // Any failure, whether from the builder, the connection constructor or Open, ends
                // here, and the method returns false instead of throwing.
                m_strErrMsg = e.Message;
                return false;
            }
            return true;
		}

        // Open SQL connection for creating a database
        private bool MakeSQLConnection()
        {
            // Same steps as OpenDataBaseConnection, except that no Initial Catalog is set. Keep
            // both methods in step when changing authentication or connection options.
            m_strErrMsg = "";
            try
            {
                SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder();
                cs.DataSource = m_strDataBaseServerIP;
                if (m_bIntegratedSecurity)
                {
                    cs.IntegratedSecurity =true; 
                }
                else
                {
                    cs.UserID = m_strUserName;
                    cs.Password = m_strPassword;
                }

                string connectionString = cs.ConnectionString;

                if (cs.IntegratedSecurity)
                {
                    connectionString = connectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                m_SecuritySqlConnection = new SqlConnection(connectionString);
                m_SecuritySqlConnection.Open();

            }
            catch (Exception e)
            {
                m_strErrMsg = e.Message;
                return false;
            }
            return true;
        }

		// Create Database
		internal bool CreateDatabase(String strDatabaseName, String strSqlFile)
		{	
			// The ExecuteQuery calls below clear and set m_strErrMsg themselves. After this method
			// returns, the field therefore reflects the last step that reported anything.
			m_strErrMsg = "";
            try
            {
                // The name is stored before anything runs, so it stays recorded on the object even
                // when creation fails.
                m_strDatabaseName = strDatabaseName;
                // execute query
                string strQuery = "if not exists (select name from sysdatabases where name = '" + strDatabaseName.Replace("'", "''") + "')";
                // The name appears twice with two quoting schemes. In the single-quoted literal
                // for the sysdatabases check, each ' is doubled; as a double-quoted identifier for
                // CREATE DATABASE, each " is doubled. Example: a'b"c becomes 'a''b"c' in the check
                // and "a'b""c" in the create. The IF turns a repeat call for an existing database
                // into a no-op.
                strQuery += "BEGIN Create Database \"" + strDatabaseName.Replace("\"", "\"\"") + "\" COLLATE SQL_Latin1_General_CP1_CI_AS END";
                // ExecuteQuery reports failure through its return value, which is not checked
                // here, so a failed create does not stop the method. Only an exception makes
                // CreateDatabase return false, for example ChangeDatabase failing because the
                // database does not exist.
                ExecuteQuery(strQuery);
                // Switches the shared connection so that everything after this, CreateFSATables
                // included, runs in the new database. The database must exist at this point.
                m_SecuritySqlConnection.ChangeDatabase(strDatabaseName);

                // Bracket quoting doubles each ], so the name my]db becomes [my]]db] in the ALTER
                // statement.
                strQuery = "ALTER DATABASE [";
                strQuery += strDatabaseName.Replace("]", "]]");
                strQuery += "] SET AUTO_CLOSE OFF";          //auto close should be off
				// The result of this ALTER is not checked either. CreateDatabase can return true
				// while m_strErrMsg holds this step's error text.
				ExecuteQuery(strQuery);
            }
            catch (Exception e)
            {
                m_strErrMsg = e.Message;
                return false;
            }
            return true;
		}

		// execute query
		public bool ExecuteQuery(String strQuery)
		{
			// Runs a batch whose result rows are not needed. The row count from ExecuteNonQuery is
			// ignored, and a failure is reported only by false plus m_strErrMsg; no exception
			// escapes this method.
			m_strErrMsg = "";
            try
            {
                lock (lockThis)
                {
                    // The command is built inside the lock and runs on the shared connection. The
                    // text is executed exactly as given, so any value embedded in it must already
                    // be quoted by the caller, as CreateDatabase does.
                    SqlCommand sqlCommand = new SqlCommand(strQuery, m_SecuritySqlConnection);
                    sqlCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                m_strErrMsg = e.Message;
                return false;
            }
            return true;
        }

        // execute a query and retrieve the returned id
        public bool ExecuteAndRetrieveId(ref int iID, String strQuery)
        {
            // Runs strQuery as plain text on the shared connection and hands off to the SqlCommand
            // overload. The query has to end by selecting the id as the first column of its first
            // row.
            return ExecuteAndRetrieveId(ref iID, new SqlCommand(strQuery, m_SecuritySqlConnection));
        }

        // execute a command and retrieve the returned id
        private bool ExecuteAndRetrieveId(ref int iID, SqlCommand sqlCommand)
        {
            m_strErrMsg = "";
            try
            {
                // -1 is what the caller receives when the command returns no row at all, and that
                // case still counts as success.
                int _id = -1;
                // ExecuteScalar returns only the first column of the first row; further rows and
                // columns are discarded.
                object retVal = sqlCommand.ExecuteScalar();
                if (retVal != null)
                {
                    // Convert.ToInt32 accepts any numeric result; for example, a decimal 17
                    // becomes 17. A row whose value is NULL arrives as DBNull, which cannot be
                    // converted, so it takes the catch path.
                    _id = Convert.ToInt32(retVal);
                }
                // iID is written only on success. After an exception it keeps whatever value the
                // caller passed in, which is -1 when called from GetProcedureId.
                iID = _id;
            }
            catch (Exception e)
            {
                m_strErrMsg = e.Message ;
                return false;
            }

            return true;
        }

		#endregion

        #region Scan Store Methods

        // a stored procedure of CreateFSATables, its values handed as parameters
        private SqlCommand GetProcedureCommand(String strProcedure, params SqlParameter[] parameters)
        {
            // The command text is the procedure's name, not SQL, because CommandType is
            // StoredProcedure. Parameter names must match the procedure's declaration exactly,
            // since SqlClient passes them by name.
            SqlCommand sqlCommand = new SqlCommand(strProcedure, m_SecuritySqlConnection);
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // An SqlParameter can belong to only one command. The callers create fresh parameter
            // objects on every call, which keeps this AddRange valid.
            sqlCommand.Parameters.AddRange(parameters);
            return sqlCommand;
        }

        // the id the procedure selects, or -1 on failure with the reason in m_strErrMsg
        private int GetProcedureId(String strProcedure, params SqlParameter[] parameters)
        {
            // The bool result of ExecuteAndRetrieveId is not inspected here. -1 stands both for a
            // failed call and for a procedure that selected no row; m_strErrMsg, empty in the
            // second case, tells the two apart.
            int iID = -1;
            ExecuteAndRetrieveId(ref iID, GetProcedureCommand(strProcedure, parameters));
            return iID;
        }

        /// <summary>
        /// Finds the scan by name or creates it, and in both cases writes the given time and server
        /// list onto that row. strScanTime is sent as text: the procedure takes NVARCHAR(50) and
        /// stores it into a datetime column, so the server must be able to convert that text.
        /// Returns -1 on failure.
        /// </summary>
        internal int GetScanId(String strScanName, String strScanTime, String strFileServers)
        {
            return GetProcedureId("GetScanIDByName", new SqlParameter("@SCAN_NAME", strScanName),
                new SqlParameter("@SCAN_TIME", strScanTime), new SqlParameter("@FILESERVERS", strFileServers));
        }

        /// <summary>
        /// Server names are unique per scan, not globally, so the same host in two scans gets two
        /// different ids. nScanId is normally the value GetScanId returned.
        /// </summary>
        internal int GetFileServerId(int nScanId, String strServerName)
        {
            return GetProcedureId("GetServerIDByName", new SqlParameter("@Scan_ID", nScanId), new SqlParameter("@HostName", strServerName));
        }

        /// <summary>
        /// Inserts or updates the share row keyed by share name, scan id and server id. The
        /// procedure declares all thirteen of its parameters without defaults, so every one must be
        /// supplied here. The seven reserve values are sent as DBNull, which also clears them on
        /// the update path.
        /// </summary>
        internal bool UpdateShareMainTable(int nScanId, String strScanTime, String strShareName, String strServerId, String strShareSecurity, String strLogicalPath)
        {
            // strServerId is a string sent for an int procedure parameter, so the server converts
            // it. Text that is not a whole number makes the call fail and return false.
            SqlCommand sqlCommand = GetProcedureCommand("InsertDataInShareMain", new SqlParameter("@Scan_Time", strScanTime),
                new SqlParameter("@ShareName", strShareName), new SqlParameter("@Scan_ID", nScanId), new SqlParameter("@ServerName_ID", strServerId),
                new SqlParameter("@ShareSecurity", strShareSecurity), new SqlParameter("@LogicalPath", strLogicalPath));
            // The reserve parameters are appended after the named ones. Their order does not
            // matter, because stored-procedure parameters are matched by name.
            foreach (String strReserve in new String[] { "@RESERVE1", "@RESERVE2", "@RESERVE3", "@RESERVEMAX1", "@RESERVEMAX2", "@RESERVEINT1", "@RESERVEINT2" })
                sqlCommand.Parameters.AddWithValue(strReserve, DBNull.Value);
            int iID = -1;
            // The procedure selects nothing, so ExecuteScalar yields null and iID stays -1 and is
            // discarded. Only the success flag matters to the caller.
            return ExecuteAndRetrieveId(ref iID, sqlCommand);
        }

        /// <summary>
        /// Looks up a parent path in tblParentPath for this scan, inserting it if it is new.
        /// Comparison follows the database collation; when the database was made by CreateDatabase
        /// that collation is case-insensitive, so C:\Data and c:\data map to the same id.
        /// </summary>
        internal int GetParentPathID(int nScanId, String strPath)
        {
            return GetProcedureId("GetPathIDByName", new SqlParameter("@Scan_ID", nScanId), new SqlParameter("@PATH", strPath));
        }

        internal int GetOwnerId(int nScanId, String strOwner)
        {
            return GetProcedureId("GetOwnerIDByName", new SqlParameter("@Scan_ID", nScanId), new SqlParameter("@OwnerName", strOwner),
                new SqlParameter("@OwnerType", DBNull.Value));
        }

        /// <summary>
        /// The unsigned checksum is cast to int to fit the INT column. In C#'s default unchecked
        /// context the cast keeps the bits, so 3000000000 is stored as -1294967296, and equal
        /// checksums always map to the same int. A descriptor is matched on checksum, length and
        /// scan only; its text is stored on first insert and is not compared on later calls.
        /// </summary>
        internal int GetNtfsId(int nScanId, uint iCheckSum, int nLength, String strSecurityDescriptor)
        {
            return GetProcedureId("GetNTFSIDByName", new SqlParameter("@Scan_ID", nScanId), new SqlParameter("@Checkum", (int)iCheckSum),
                new SqlParameter("@Size", nLength), new SqlParameter("@NTFS", strSecurityDescriptor));
        }

        // adds the items as a row; the table takes its columns from the first row
        internal void CreateDataTable(ref DataTable dtTable, object[] itemArray)
        {
            // Columns are created only while the table has none, so the first row fixes the column
            // count and each column's type from the runtime type of its item. Example: {5, "name",
            // DateTime.Now} gives Int32, String and DateTime columns. A null item in that first
            // row throws NullReferenceException.
            if (dtTable.Columns.Count == 0)
            {
                foreach (object item in itemArray)
                    dtTable.Columns.Add(null, item.GetType());
            }
            // Later rows must have the same number of items, each convertible to its column's
            // type, or Rows.Add throws; nothing here catches that. Column names are not set, and
            // bulk copy maps columns by position, so the item order must follow the destination
            // table's column order.
            dtTable.Rows.Add(itemArray);
        }

        /// <summary>
        /// Sends both tables to the server through one SqlBulkCopy, folders first. With no column
        /// mappings, bulk copy matches columns by position. Because KeepIdentity is not set, the
        /// server assigns PATH_ID itself and ignores the values in the first source column.
        /// </summary>
        internal bool SQLBulkInsertion(ref DataTable dtFolders, ref DataTable dtFiles)
        {
            m_strErrMsg = "";
            try
            {
                // Disposing the bulk copy at the end of the using block leaves the shared
                // connection open, because that connection was already open when it was handed
                // over.
                using (SqlBulkCopy bulkCopy = GetBulkCopyObject())
                {
                    bulkCopy.DestinationTableName = "tblFolder";
                    bulkCopy.WriteToServer(dtFolders);
                    bulkCopy.DestinationTableName = "tblFile";
                    // The two writes are separate operations with no shared transaction. If the
                    // file write fails, the folder rows already sent remain in tblFolder, and the
                    // method returns false.
                    bulkCopy.WriteToServer(dtFiles);
                }
            }
            catch (Exception e)
            {
                m_strErrMsg = e.Message;
                return false;
            }
            return true;
        }

        #endregion

        // Create FSA tables...Note we may want to release some of the indices when there are millions of rows
        internal void CreateFSATables()
        {
            // Every statement below runs in sequence on a single command object whose text is
            // swapped step by step. The first exception skips every later step and is dropped by
            // the empty catch, leaving m_strErrMsg as it was, so there is no signal of how far
            // setup got.
            try
            {
                // Order matters: tables first, then the indexes on them, then the stored
                // procedures, because creating an index needs its table to exist.
                String strDBQuery = "";

                // Each CREATE TABLE is guarded by a name check in sys.tables, so a second run
                // keeps existing tables and their data as they are. Edits to a column list here
                // therefore reach only databases where that table does not yet exist.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblObjectNTFS') BEGIN CREATE TABLE tblObjectNTFS ( ";
                // NTFS_ID numbers descriptor rows from 1 upward. GetNTFSIDByName returns it, and
                // folder and file rows store it in their NTFS_ID column.
                strDBQuery += "[NTFS_ID] 		[int] IDENTITY (1, 1)   NOT NULL,";
                strDBQuery += "[SCAN_ID]		[int],";
                // CHECKSUM holds the int form of the unsigned checksum from GetNtfsId, so it can
                // be negative.
                strDBQuery += "[CHECKSUM]		[int],";
                strDBQuery += "[SIZE]			[int],";
                strDBQuery += "[NTFS]			[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVE1]		[int],";
                strDBQuery += "[RESERVE2]		[int]";
                strDBQuery += ") END";

                // This one command is reused for every later statement by replacing its
                // CommandText.
                SqlCommand sqlCommand = new SqlCommand(strDBQuery, m_SecuritySqlConnection);
                sqlCommand.ExecuteNonQuery();

                // tblInheritedFrom stores each inheritance source text once per scan. Folder and
                // file rows refer to it by Inherited_ID through their INHERITEDFROM column.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblInheritedFrom') BEGIN CREATE TABLE tblInheritedFrom (";
                strDBQuery += "[Inherited_ID] 		[int] IDENTITY (1, 1)   NOT NULL,";
                strDBQuery += "[SCAN_ID]			[int],";
                strDBQuery += "[InheritedFrom]	[nvarchar] (max) NULL";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // tblOwner has one row per owner name and scan, filled by GetOwnerIDByName.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblOwner') BEGIN CREATE TABLE tblOwner (";
                strDBQuery += "[Owner_ID] 		[int] IDENTITY (1, 1)   NOT NULL,";
                strDBQuery += "[SCAN_ID]		[int],";
                strDBQuery += "[Owner_NAME]	[nvarchar] (255)	NULL,";
                strDBQuery += "[TYPE]			[int]";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();


                // SCAN_NAME is the lookup key of GetScanIDByName, and its width of 560 matches
                // that procedure's parameter.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblScan') BEGIN CREATE TABLE tblScan (";
                strDBQuery += "[SCAN_ID] 			[int] IDENTITY (1, 1)   NOT NULL,";
                strDBQuery += "[SCAN_NAME]		[nvarchar] (560) NULL,";
                // SCAN_TIME is a datetime, while the procedures receive it as text, so every
                // stored time passes through the server's text-to-datetime conversion.
                strDBQuery += "[SCAN_TIME]		[datetime],";
                strDBQuery += "[FILESERVERS]	[nvarchar] (max) NULL ";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();



                // tblFileServer has one row per server name and scan, filled by GetServerIDByName.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblFileServer') BEGIN CREATE TABLE tblFileServer (";
                strDBQuery += "[SERVERNAME_ID] 	[int] IDENTITY (1, 1)   NOT NULL,";
                strDBQuery += "[SCAN_ID]			[int],";
                strDBQuery += "[SERVERNAME]		[nvarchar] (255)	NULL";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();


                // tblParentPath has one row per path text and scan, filled by GetPathIDByName;
                // PARENTPATH_ID in folder and file rows points here.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblParentPath') BEGIN CREATE TABLE tblParentPath (";
                strDBQuery += "[PATH_ID] 	[int] IDENTITY (1, 1)   NOT NULL,";
                strDBQuery += "[SCAN_ID]	[int],";
                strDBQuery += "[PATH]		[nvarchar] (max)	NULL";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // tblFolder and tblFile have identical columns in identical order. DataTables for
                // SQLBulkInsertion must list their items in this order, because bulk copy matches
                // columns by position.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblFolder') BEGIN CREATE TABLE tblFolder (";
                // PATH_ID is generated by the server on every insert, including bulk copy.
                // PARENT_ID is a plain nullable int, since no foreign keys are declared in this
                // schema.
                strDBQuery += "[PATH_ID] 		[int] IDENTITY (1, 1)   NOT NULL,";
                strDBQuery += "[PARENT_ID] 	[int]			 NULL,";
                strDBQuery += "[SCAN_TIME]		[datetime],";
                // SERVERNAME_ID, PARENTPATH_ID, OWNER_ID, NTFS_ID and INHERITEDFROM hold ids from
                // the lookup tables above. DeleteIDNotInMain treats a lookup row as unused when no
                // folder or file row holds its id.
                strDBQuery += "[SERVERNAME_ID] [int] NULL,";
                strDBQuery += "[PARENTPATH_ID] 	[int]			 NULL,";
                strDBQuery += "[NAME]			[nvarchar] (max) NULL,";
                strDBQuery += "[SCAN_ID]			[int]			NULL,";
                strDBQuery += "[LASTACCESSTIME]	[datetime]	 	NULL,";
                // EVERYONE and InheritanceBroken are smallint values filled from the @EveryOne and
                // @InheritenceBroken parameters of InsertDataInMain, or by bulk copy.
                strDBQuery += "[EVERYONE]			[smallint]		NULL,";
                strDBQuery += "[InheritanceBroken]	[smallint]		NULL,";
                strDBQuery += "[OWNER_ID]			[int]			NULL,";
                strDBQuery += "[NTFS_ID]			[int]			NULL,";
                strDBQuery += "[INHERITEDFROM]		[int]			NULL,";
                // OBJECTSIZE is bigint, so values above int's 2,147,483,647 fit.
                strDBQuery += "[OBJECTSIZE]		[bigint]			NULL,";
                strDBQuery += "[RESERVE1]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVE2]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVE3]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVEMAX1]		[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVEMAX2]		[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVEINT1]		[int]		  NULL,";
                strDBQuery += "[RESERVEINT2]		[int]		  NULL";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // tblFile repeats the tblFolder layout column for column. InsertDataInMain chooses
                // between the two tables by @ObjectClass, and SQLBulkInsertion writes each from
                // its own DataTable.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblFile') BEGIN CREATE TABLE tblFile (";
                strDBQuery += "[PATH_ID] 		[int] IDENTITY (1, 1)   NOT NULL,";
                strDBQuery += "[PARENT_ID] 	[int]			 NULL,";
                strDBQuery += "[SCAN_TIME]		[datetime],";
                strDBQuery += "[SERVERNAME_ID] [int] NULL,";
                strDBQuery += "[PARENTPATH_ID] 	[int]			 NULL,";
                strDBQuery += "[NAME]			[nvarchar] (max) NULL,";
                strDBQuery += "[SCAN_ID]			[int]			NULL,";
                strDBQuery += "[LASTACCESSTIME]	[datetime]	 	NULL,";
                strDBQuery += "[EVERYONE]			[smallint]		NULL,";
                strDBQuery += "[InheritanceBroken]	[smallint]		NULL,";
                strDBQuery += "[OWNER_ID]			[int]			NULL,";
                strDBQuery += "[NTFS_ID]			[int]			NULL,";
                strDBQuery += "[INHERITEDFROM]		[int]			NULL,";
                strDBQuery += "[OBJECTSIZE]		[bigint]			NULL,";
                strDBQuery += "[RESERVE1]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVE2]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVE3]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVEMAX1]		[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVEMAX2]		[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVEINT1]		[int]		  NULL,";
                strDBQuery += "[RESERVEINT2]		[int]		  NULL";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // tblUserMain has no IDENTITY column and is not written by any procedure created
                // here. Its indexes further down are clustered on ObjectSID and nonclustered on
                // SamAccountName.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblUserMain') BEGIN CREATE TABLE tblUserMain (";
                strDBQuery += "[SCAN_TIME]		[datetime],";
                strDBQuery += "[SamAccountName]	[nvarchar] (400) NULL,";
                strDBQuery += "[Scan_ID]			[int]		NULL,";
                strDBQuery += "[DistinguishedName] [nvarchar] (max) NULL,";
                strDBQuery += "[ObjectSID]			[nvarchar] (400) NULL,";
                strDBQuery += "[ObjectClass]		[nvarchar] (400) NULL,";
                strDBQuery += "[Member]			[nvarchar] (max) NULL,";
                strDBQuery += "[MemberOF]			[nvarchar] (max) NULL,";
                strDBQuery += "[MemberSID]			[nvarchar] (max) NULL,";
                strDBQuery += "[MemberOFSID]		[nvarchar] (max) NULL,";
                strDBQuery += "[AssociatedGroup]	[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVE1]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVE2]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVE3]			[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVEMAX1]		[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVEMAX2]		[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVEINT1]		[int]		NULL,";
                strDBQuery += "[RESERVEINT2]		[int]		NULL";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // tblShareMain is written by InsertDataInShareMain, which keys rows on ShareName,
                // Scan_ID and SERVERNAME_ID together.
                strDBQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblShareMain') BEGIN CREATE TABLE tblShareMain (";
                strDBQuery += "[ShareName]		[nvarchar] (400) NULL,";
                strDBQuery += "[SCAN_TIME]		[datetime],";
                strDBQuery += "[Scan_ID]		[int]		NULL,";
                strDBQuery += "[SERVERNAME_ID]	[int]		NULL,";
                strDBQuery += "[ShareSecurity] [nvarchar] (max) NULL,";
                strDBQuery += "[LogicalPath]	[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVE1]		[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVE2]		[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVE3]		[nvarchar] (1024) NULL,";
                strDBQuery += "[RESERVEMAX1]	[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVEMAX2]	[nvarchar] (max) NULL,";
                strDBQuery += "[RESERVEINT1]	[int]		NULL,";
                strDBQuery += "[RESERVEINT2]	[int]		NULL";
                strDBQuery += ") END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Each index is guarded by its name in sys.indexes, which spans all tables. An
                // index name must therefore stay unique across the database, or the guard skips
                // its creation.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblParentPath') ";
                strDBQuery += "BEGIN ";
                // The clustered indexes on IDENTITY columns are not declared UNIQUE; the ids are
                // unique only because IDENTITY generates them.
                strDBQuery += "CREATE CLUSTERED INDEX [IX_tblParentPath] ON [dbo].[tblParentPath] ([PATH_ID] ASC) ";
                // Every index here uses the same WITH options. ALLOW_PAGE_LOCKS = OFF leaves row
                // and table locks as the engine's only choices on these indexes.
                strDBQuery += " WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // tblObjectNTFS gets a clustered index on its id and, in the next step, a
                // nonclustered one on CHECKSUM.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblObjectNTFS_NTFS') ";
                strDBQuery += "BEGIN ";
                strDBQuery += "CREATE CLUSTERED INDEX [IX_tblObjectNTFS_NTFS] ON [dbo].[tblObjectNTFS] ([NTFS_ID] ASC) ";
                strDBQuery += "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // CHECKSUM is the first column that GetNTFSIDByName filters on, so this index
                // serves its lookup.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblObjectNTFS_CHECKSUM') BEGIN " +
			                "CREATE NONCLUSTERED INDEX [IX_tblObjectNTFS_CHECKSUM] ON [dbo].[tblObjectNTFS] ([CHECKSUM] ASC) " +
			                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Clustered on the id. GetInheritedFromIDByName searches by text and scan, which
                // this index does not cover.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblInheritedFrom_InheritedFrom') " +
				                "BEGIN " +
				                "CREATE CLUSTERED INDEX [IX_tblInheritedFrom_InheritedFrom] ON [dbo].[tblInheritedFrom] ([Inherited_ID] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // tblOwner, tblScan, tblFileServer and tblShareMain are clustered on the name
                // column their lookups search, not on an id.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblOwner_OwnerName') " +
				                "BEGIN " +
				                "CREATE CLUSTERED INDEX [IX_tblOwner_OwnerName] ON [dbo].[tblOwner] ([Owner_NAME] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Clustered on SCAN_NAME, the only column GetScanIDByName matches on.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblScan_ScanName') " +
				                "BEGIN " +
				                "CREATE CLUSTERED INDEX [IX_tblScan_ScanName] ON [dbo].[tblScan] ([SCAN_NAME] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();


                // Built on tblFileServer.SERVERNAME, the column GetServerIDByName searches. The
                // guard checks the index name exactly as written here.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblHost_HostName') " +
				                "BEGIN " +
				                "CREATE CLUSTERED INDEX [IX_tblHost_HostName] ON [dbo].[tblFileServer] ([SERVERNAME] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Clustered on ShareName, the first part of the three-column key that
                // InsertDataInShareMain matches.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblShareMain') " +
				                "BEGIN " +
				                "CREATE CLUSTERED INDEX [IX_tblShareMain] ON [dbo].[tblShareMain] ([ShareName] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // ObjectSID becomes the clustered key of tblUserMain; the next index adds
                // SamAccountName as a nonclustered one.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblUserMain') BEGIN " +
				                "CREATE CLUSTERED INDEX [IX_tblUserMain] ON [dbo].[tblUserMain] ([ObjectSID] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblUserMain_2') BEGIN " +
				                "CREATE NONCLUSTERED INDEX [IX_tblUserMain_2] ON [dbo].[tblUserMain] ([SamAccountName] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();


                // Folder and file tables are each clustered on PATH_ID, with a second nonclustered
                // index on PARENT_ID.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblFolder') BEGIN " +
				                "CREATE CLUSTERED INDEX [IX_tblFolder] ON [dbo].[tblFolder] ([PATH_ID] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Serves child lookups by PARENT_ID.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblFolder_2') BEGIN " +
				                "CREATE NONCLUSTERED INDEX [IX_tblFolder_2] ON [dbo].[tblFolder] ([PARENT_ID] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // tblFile gets the same pair of indexes as tblFolder, clustered on PATH_ID first.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblFile') BEGIN " +
				                "CREATE CLUSTERED INDEX [IX_tblFile] ON [dbo].[tblFile] ([PATH_ID] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";


                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Nonclustered PARENT_ID index on tblFile, matching IX_tblFolder_2.
                strDBQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblFile_2') BEGIN " +
				                "CREATE NONCLUSTERED INDEX [IX_tblFile_2] ON [dbo].[tblFile] ([PARENT_ID] ASC) " +
				                "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Unlike tables and indexes, procedures are dropped and re-created on every run,
                // so edits to their text take effect on existing databases too.
                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'GetPathIDByName') " +
				                "DROP PROCEDURE GetPathIDByName";

                // The drop and the create run as separate commands because CREATE PROCEDURE must
                // be the first statement in its batch.
                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Get-or-create: returns the existing PATH_ID for the path and scan, or inserts a
                // row and returns the new id taken from @@IDENTITY. The subquery must find at most
                // one row, which holds while each path is stored once per scan. Example: the first
                // call for scan 3 and C:\Data inserts a row and returns, say, 41; a second
                // identical call finds it and returns 41. The final SELECT is what ExecuteScalar
                // reads.
                strDBQuery = "CREATE PROCEDURE [dbo].[GetPathIDByName] " +
				                "( " +
					                "@Scan_ID	[INT], " +
					                "@PATH	[nvarchar] (max) ='' " +
				                ") " +
				                "AS " +
				                "BEGIN " +
				                "SET NOCOUNT ON " +
					                "DECLARE @PATH_ID INTEGER " +
					                "SELECT @PATH_ID	= (SELECT PATH_ID FROM dbo.tblParentPath WHERE PATH = @PATH AND SCAN_ID = @Scan_ID) " +
					                "if @PATH_ID is NULL " +
						                "BEGIN " +
							                "INSERT INTO dbo.tblParentPath ( " +
								                "[SCAN_ID], " +
								                "[PATH] " +
								                ") " +
							                "VALUES ( " +
								                "@Scan_ID, " +
								                "@PATH " +
							                ") " +
							                "SET @PATH_ID = @@IDENTITY " +
						                "END " +
						                "SELECT @PATH_ID " +
				                "END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'GetScanIDByName') " +
				                "DROP PROCEDURE GetScanIDByName";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // The lookup is by name only, across all scans. Reusing a scan name returns the
                // old SCAN_ID and overwrites its time and server list instead of adding a new
                // scan. The name parameter holds 560 characters, as the column does.
                strDBQuery = "CREATE PROCEDURE [dbo].[GetScanIDByName] " +
				                "( " +
					                "@SCAN_NAME	[nvarchar] (560) ='', " +
                                    "@SCAN_TIME 	NVARCHAR(50) = NULL, " +
                                    "@FILESERVERS NVARCHAR(max) = NULL " +
                                ") " +
				                "AS " +
				                "BEGIN " +
				                "SET NOCOUNT ON " +
					                "DECLARE @SCAN_ID INTEGER " +
					                "SELECT @SCAN_ID	= (SELECT SCAN_ID FROM dbo.tblScan WHERE SCAN_NAME = @SCAN_NAME) " +
					                "if @SCAN_ID is NULL " +
						                "BEGIN " +
							                "INSERT INTO dbo.tblScan ( " +
								                "[SCAN_NAME], " +
								                "[SCAN_TIME], " +
								                "[FILESERVERS] " +
								                ") " +
							                "VALUES ( " +
								                "@SCAN_NAME, " +
								                "@SCAN_TIME, " +
								                "@FILESERVERS " +
							                ") " +
							                "SET @SCAN_ID = @@IDENTITY " +
						                "END " +
						                "ELSE " +
						                "BEGIN " +
							                "UPDATE dbo.tblScan SET SCAN_TIME = @SCAN_TIME, FILESERVERS= @FILESERVERS WHERE SCAN_ID = @SCAN_ID " +
						                "END " +
						                "SELECT @SCAN_ID " +
				                "END";

                // GetScanIDByName ends with SELECT @SCAN_ID after both branches, so GetScanId gets
                // an id on the insert path and on the update path.
                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'GetServerIDByName') " +
				                "DROP PROCEDURE GetServerIDByName";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Same get-or-create pattern as GetPathIDByName, keyed on host name and scan.
                // @HostName is limited to 255 characters like the column, and longer values are
                // cut to that length when assigned to the parameter.
                strDBQuery = "CREATE PROCEDURE [dbo].[GetServerIDByName] " +
				                "( " +
					                "@Scan_ID	[INT], " +
					                "@HostName	[nvarchar] (255) ='' " +
				                ") " +
				                "AS " +
				                "BEGIN " +
				                "SET NOCOUNT ON " +
					                "DECLARE @HostID INTEGER " +
					                "SELECT @HostID 	= (SELECT SERVERNAME_ID FROM dbo.tblFileServer WHERE SERVERNAME = @HostName AND SCAN_ID = @Scan_ID) " +
					                "if @HostID is NULL " +
						                "BEGIN " +
							                "INSERT INTO dbo.tblFileServer ( " +
								                "[SCAN_ID], " +
								                "[SERVERNAME] " +
								                ") " +
							                "VALUES ( " +
								                "@Scan_ID, " +
								                "@HostName " +
							                ") " +
							                "SET @HostID = @@IDENTITY " +
						                "END " +
						                "SELECT @HostID " +
				                "END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'GetOwnerIDByName') " +
				                "DROP PROCEDURE GetOwnerIDByName";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Keyed on owner name and scan. @OwnerType is written only on insert, so later
                // calls never change the TYPE of an existing owner row.
                strDBQuery = "CREATE PROCEDURE [dbo].[GetOwnerIDByName] " +
				                "( " +
					                "@Scan_ID	[INT], " +
					                "@OwnerName	[nvarchar] (255) ='', " +
					                "@OwnerType	[INT] " +
				                ") " +
				                "AS " +
				                "BEGIN " +
				                "SET NOCOUNT ON " +
					                "DECLARE @OwnerID INTEGER " +
					                "SELECT @OwnerID 	= (SELECT Owner_ID FROM dbo.tblOwner WHERE Owner_NAME = @OwnerName AND SCAN_ID = @Scan_ID) " +
					                "if @OwnerID is NULL " +
						                "BEGIN " +
							                "INSERT INTO dbo.tblOwner ( " +
								                "[SCAN_ID], " +
								                "[Owner_NAME], " +
								                "[TYPE] " +
								                ") " +
							                "VALUES ( " +
								                "@Scan_ID, " +
								                "@OwnerName, " +
								                "@OwnerType " +
							                ") " +
							                "SET @OwnerID = @@IDENTITY " +
						                "END " +
						                "SELECT @OwnerID " +
				                "END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'GetNTFSIDByName') " +
				                "DROP PROCEDURE GetNTFSIDByName";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Matches on checksum, size and scan, never on the NTFS text. On insert it stores
                // the text and sets both reserve columns to 0. GetNtfsId reads the id from the
                // final SELECT.
                strDBQuery = "CREATE PROCEDURE [dbo].[GetNTFSIDByName] " +
				                "( " +
					                "@Scan_ID	[INT], " +
					                "@Checkum	[INT], "  +
					                "@Size	[INT], " +
					                "@NTFS	[nvarchar] (max) ='' " +
				                ") " +
				                "AS " +
				                "BEGIN " +
				                "SET NOCOUNT ON " +
					                "DECLARE @NTFS_ID INTEGER " +
					                "SELECT @NTFS_ID	= (SELECT NTFS_ID FROM dbo.tblObjectNTFS WHERE CHECKSUM = @Checkum AND SIZE = @Size AND SCAN_ID = @Scan_ID) " +
					                "if @NTFS_ID is NULL " +
						                "BEGIN " +
							                "INSERT INTO dbo.tblObjectNTFS ( " +
								                "[SCAN_ID], " +
								                "[CHECKSUM], " +
								                "[SIZE], " +
								                "[NTFS], " +
								                "[RESERVE1], " +
								                "[RESERVE2] " +
								                ") " +
							                "VALUES ( " +
								                "@Scan_ID, " +
								                "@Checkum, " +
								                "@Size, " +
								                "@NTFS,0,0 " +
							                ") " +
							                "SET @NTFS_ID = @@IDENTITY " +
						                "END " +
						                "SELECT @NTFS_ID " +
				                "END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'GetInheritedFromIDByName') " +
				                "DROP PROCEDURE GetInheritedFromIDByName";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Returns its id through the OUTPUT parameter instead of a SELECT, so
                // InsertDataInMain can capture it with EXEC; a caller using ExecuteScalar would
                // get no row. A NULL source text never matches an existing row under the =
                // comparison, so each such call adds a new tblInheritedFrom row.
                strDBQuery = "CREATE PROCEDURE [dbo].[GetInheritedFromIDByName] " +
				                "( " +
					                "@Scan_ID	[INT], " +
					                "@InheritedFrom	[nvarchar] (max) ='', " +
					                "@Inherited_ID	[INT] OUTPUT " +
				                ") " +
				                "AS " +
				                "BEGIN " +
				                "SET NOCOUNT ON " +
					                "SELECT @Inherited_ID	= (SELECT Inherited_ID FROM dbo.tblInheritedFrom WHERE InheritedFrom = @InheritedFrom AND SCAN_ID = @Scan_ID) " +
					                "if @Inherited_ID is NULL " +
						                "BEGIN " +
							                "INSERT INTO dbo.tblInheritedFrom ( " +
								                "[SCAN_ID], " +
								                "[InheritedFrom] " +
								                ") " +
							                "VALUES ( " +
								                "@Scan_ID, " +
								                "@InheritedFrom " +
							                ") " +
							                "SET @Inherited_ID = @@IDENTITY " +
						                "END " +
				                "END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'InsertDataInShareMain') " +
				                "DROP PROCEDURE InsertDataInShareMain";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Upsert keyed on share name, scan and server id. A count of 0 inserts a row; any
                // other count updates every matching row, overwriting the time, security text,
                // logical path and all reserve columns with the passed values. Example: two calls
                // with the same three key values leave one row holding the second call's values.
                // It selects no result.
                strDBQuery = "CREATE PROCEDURE [dbo].[InsertDataInShareMain] " +
				                "( " +
				                "@Scan_Time		[datetime]," +
				                "@ShareName		[nvarchar] (400)," +
				                "@Scan_ID		[int]		," +
				                "@ServerName_ID	[int]		," +
				                "@ShareSecurity [nvarchar] (max) ," +
				                "@LogicalPath	[nvarchar] (max) ," +
				                "@RESERVE1		[nvarchar] (1024) ," +
				                "@RESERVE2		[nvarchar] (1024) ," +
				                "@RESERVE3		[nvarchar] (1024) ," +
				                "@RESERVEMAX1	[nvarchar] (max) ," +
				                "@RESERVEMAX2	[nvarchar] (max) ," +
				                "@RESERVEINT1	[int]		," +
				                "@RESERVEINT2	[int]		" +
				                ") " +
				                "AS " +
				                "BEGIN " +
				                "SET NOCOUNT ON " +
					                "DECLARE @COUNT INTEGER " +
					                "SELECT @COUNT = (SELECT COUNT(ServerName_ID) FROM dbo.tblShareMain WHERE [ShareName] = @ShareName AND SCAN_ID = @Scan_ID AND [SERVERNAME_ID] = @ServerName_ID) " +
					                "if @COUNT = 0 " +
						                "BEGIN " +
							                "INSERT INTO [dbo].[tblShareMain]" +
								                "   ([SCAN_TIME]" +
								                "   ,[ShareName]" +
								                "   ,[Scan_ID]" +
								                "   ,[SERVERNAME_ID]" +
								                "   ,[ShareSecurity]" +
								                "   ,[LogicalPath]" +
								                "   ,[RESERVE1]" +
								                "   ,[RESERVE2]" +
								                "   ,[RESERVE3]" +
								                "   ,[RESERVEMAX1]" +
								                "   ,[RESERVEMAX2]" +
								                "   ,[RESERVEINT1]" +
								                "   ,[RESERVEINT2])" +
							                " VALUES" +
								                "   (" +
								                 "@Scan_Time," +
									                "@ShareName," +
									                "@Scan_ID," +
									                "@ServerName_ID," +
									                "@ShareSecurity," +
									                "@LogicalPath," +
									                "@RESERVE1," +
									                "@RESERVE2," +
									                "@RESERVE3," +
									                "@RESERVEMAX1," +
									                "@RESERVEMAX2," +
									                "@RESERVEINT1," +
									                "@RESERVEINT2" +
									                ") " +
						                "END " +
					                "else " +
						                "BEGIN " +
						                    "UPDATE dbo.[tblShareMain] SET " +
									                "[SCAN_TIME] = @Scan_Time," +
								                    "[ShareSecurity] = @ShareSecurity," +
								                    "[LogicalPath] = @LogicalPath," +
								                    "[RESERVE1] = @RESERVE1," +
								                    "[RESERVE2] = @RESERVE2," +
								                    "[RESERVE3] = @RESERVE3," +
								                    "[RESERVEMAX1] = @RESERVEMAX1," +
								                    "[RESERVEMAX2] = @RESERVEMAX2," +
								                    "[RESERVEINT1] = @RESERVEINT1," +
								                    "[RESERVEINT2] = @RESERVEINT2 " +
						                    "WHERE [ShareName] = @ShareName AND SCAN_ID = @Scan_ID AND [SERVERNAME_ID] = @ServerName_ID " +
						                "END " +
				                "END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'InsertDataInMain') " +
				                "DROP PROCEDURE InsertDataInMain";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Writes one scanned object. First it turns the inheritance source text into an id
                // through GetInheritedFromIDByName. It then inserts into tblFolder when
                // @ObjectClass is 1, and into tblFile for any other value, NULL included, because
                // a NULL comparison falls to ELSE. Every parameter without a default must be
                // passed. SCAN_TIME and LastAccessTime arrive as text and are converted into
                // datetime columns.
                strDBQuery = "CREATE PROCEDURE dbo.InsertDataInMain " +
				                "( " +
					                "@SCAN_TIME 	NVARCHAR(50) = NULL," +
					                "@PARENT_PATH_ID INT, " +
					                "@PARENT_ID INT, " +
					                "@ObjectName NVARCHAR(max) = NULL, " +
					                "@ObjectClass INT, " +
					                "@HOST_ID 	INT, " +
					                "@scan_ID 	INT, " +
					                "@LastAccessTime 	NVARCHAR(255) = NULL, " +
					                "@EveryOne 	SMALLINT, " +
					                "@InheritenceBroken SMALLINT, " +
					                "@OWNER_ID 	INT, " +
					                "@Owner_Type 	INT, " +
					                "@NTFS_ID	 	INT, " +
					                "@InheriredFrom 	NVARCHAR(max) = NULL, " +
					                "@ObjectSize 	BIGINT, " +
					                "@Reserver1 	NVARCHAR(1024) = NULL, " +
					                "@Reserver2 	NVARCHAR(1024) = NULL, " +
					                "@Reserver3 	NVARCHAR(1024) = NULL, " +
                                    "@ReserverMax1 	NVARCHAR(max) = NULL, " +
					                "@ReserverMax2 	NVARCHAR(max) = NULL, " +
					                "@ReserverInt1 	INT, " +
					                "@ReserverInt2 	INT " +
				                ") " +
				                "AS " +
				                "BEGIN " +
				                "SET NOCOUNT ON " +
					                "DECLARE @INHERITEDFROM_ID INTEGER " +
					                "EXEC dbo.GetInheritedFromIDByName @scan_ID,@InheriredFrom,@INHERITEDFROM_ID OUTPUT " +
					                "if(@ObjectClass = 1) " +
						                "BEGIN " +
						                "INSERT INTO [tblFolder] " +
						                "( " +
							                "[SCAN_TIME] " +
							                ",[SERVERNAME_ID] " +
							                ",[PARENT_ID] " +
							                ",[PARENTPATH_ID]" +
 							                ",[NAME] " +
							                ",[SCAN_ID] " +
							                ",[LASTACCESSTIME] " +
							                ",[EVERYONE] " +
							                ",[InheritanceBroken] " +
							                ",[OWNER_ID] " +
							                ",[NTFS_ID] " +
							                ",[INHERITEDFROM] " +
							                ",[OBJECTSIZE]" +
							                ",[RESERVE1] " +
							                ",[RESERVE2] " +
							                ",[RESERVE3] " +
							                ",[RESERVEMAX1] " +
							                ",[RESERVEMAX2] " +
							                ",[RESERVEINT1]" +
							                ",[RESERVEINT2]" +
						                ") " +
						                "VALUES " +
						                "( " +
							                "@SCAN_TIME, " +
							                "@HOST_ID, " +
							                "@PARENT_ID, " +
							                "@PARENT_PATH_ID, " +
							                "@ObjectName, " +
							                "@scan_ID, " +
							                "@LastAccessTime, " +
							                "@EveryOne, " +
							                "@InheritenceBroken, " +
							                "@OWNER_ID, " +
							                "@NTFS_ID, " +
							                "@INHERITEDFROM_ID, " +
							                "@ObjectSize, " +
							                "@Reserver1, " +
							                "@Reserver2, " +
							                "@Reserver3, " +
							                "@ReserverMax1, " +
							                "@ReserverMax2, " +
							                "@ReserverInt1, " +
							                "@ReserverInt2 " +
						                ") " +
						                "END " +
					                "ELSE " +
						                "BEGIN " +
						                "INSERT INTO [tblFile] " +
						                "( " +
							                "[SCAN_TIME] " +
							                ",[SERVERNAME_ID] " +
							                ",[PARENT_ID] " +
							                ",[PARENTPATH_ID]" +
							                ",[NAME] " +
							                ",[SCAN_ID] " +
							                ",[LASTACCESSTIME] " +
							                ",[EVERYONE] " +
							                ",[InheritanceBroken] " +
							                ",[OWNER_ID] " +
							                ",[NTFS_ID] " +
							                ",[INHERITEDFROM] " +
							                ",[OBJECTSIZE] " +
							                ",[RESERVE1] " +
							                ",[RESERVE2] " +
							                ",[RESERVE3] " +
							                ",[RESERVEMAX1] " +
							                ",[RESERVEMAX2]" +
							                ",[RESERVEINT1]" +
							                ",[RESERVEINT2]" +
						                ") " +
						                "VALUES " +
						                "( " +
							                "@SCAN_TIME, " +
							                "@HOST_ID, " +
							                "@PARENT_ID, " +
							                "@PARENT_PATH_ID, " +
							                "@ObjectName, " +
							                "@scan_ID, " +
							                "@LastAccessTime, " +
							                "@EveryOne, " +
							                "@InheritenceBroken, " +
							                "@OWNER_ID, " +
							                "@NTFS_ID, " +
							                "@INHERITEDFROM_ID, " +
							                "@ObjectSize, " +
							                "@Reserver1, " +
							                "@Reserver2, " +
							                "@Reserver3, " +
							                "@ReserverMax1, " +
							                "@ReserverMax2, " +
							                "@ReserverInt1, " +
							                "@ReserverInt2 " +
						                ") " +
						                "END " +
				                "END";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                strDBQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'DeleteIDNotInMain') " +
				                "DROP PROCEDURE DeleteIDNotInMain";

                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

                // Prunes, for one scan, the lookup-table rows that no tblFolder or tblFile row
                // refers to. References are checked across all scans, not only @SCAN_ID. The
                // tblScan row is deleted last, and only when no folder or file row carries that
                // scan id. tblShareMain and tblUserMain are not touched.
                strDBQuery = "CREATE PROCEDURE [dbo].[DeleteIDNotInMain] (@SCAN_ID 	INT) " +
				                "AS " +
				                "BEGIN " +
					                "delete from tblParentPath where PATH_ID not in (select PARENTPATH_ID from tblFolder UNION ALL select PARENTPATH_ID from tblFile)  AND SCAN_ID = @SCAN_ID " +
					                "delete from tblFileServer where SERVERNAME_ID not in (select SERVERNAME_ID from tblFolder UNION ALL select SERVERNAME_ID from tblFile) AND SCAN_ID = @SCAN_ID " +
					                "delete from tblInheritedFrom where Inherited_ID not in (select INHERITEDFROM from tblFolder UNION ALL select INHERITEDFROM from tblFile) AND SCAN_ID = @SCAN_ID " +
					                "delete from tblObjectNTFS where NTFS_ID not in (select NTFS_ID from tblFolder UNION ALL select NTFS_ID from tblFile) AND SCAN_ID = @SCAN_ID " +
					                "delete from tblOwner where Owner_ID not in (select OWNER_ID from tblFolder UNION ALL select OWNER_ID from tblFile) AND SCAN_ID = @SCAN_ID " +
					                "delete from tblScan where SCAN_ID not in (select SCAN_ID from tblFolder UNION ALL select SCAN_ID from tblFile) AND SCAN_ID = @SCAN_ID " +
				                "END";

                // This is the final step; reaching it means every table, index and procedure above
                // was created or was already present.
                sqlCommand.CommandText = strDBQuery;
                sqlCommand.ExecuteNonQuery();

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns a new bulk copy with default options, bound to the shared connection. The caller
        /// owns it and must dispose it, as SQLBulkInsertion does with using.
        /// </summary>
        public SqlBulkCopy GetBulkCopyObject()
        {
            return new SqlBulkCopy(m_SecuritySqlConnection);
        }
    }
}
