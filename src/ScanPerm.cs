using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.ComponentModel;

using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Threading;

namespace TordaTor
{
    /// <summary>
    /// One instance holds the state of one scan; parallel workers share its fields, guarded by the
    /// lock objects below.
    /// </summary>
    internal class ScanPerm
    {
        private List<string> _files = new List<string>();

        /// <summary>
        /// Serializes SQLite row inserts, the commit counter and CreateFolderList's shared child
        /// batch.
        /// </summary>
        private object lockParallel = new object();

        /// <summary>
        /// Guards appends to m_strTotalError and the WriteErrorLog calls made from parallel
        /// workers.
        /// </summary>
        private object lockError = new object();

        /// <summary>
        /// Makes the descriptor-id lookup and the assignment of a new id in
        /// GetUpdatedNtfsSecurityId a single step, so two workers cannot take the same new id.
        /// </summary>
        private object lockParallelNtfsIdInsert = new object();

        /// <summary>
        /// Taken by EnumFolderCol and ProcessFolderCol around changes to m_ListFolderNameCol.
        /// </summary>
        private object lockFolderListCol = new object();

        /// <summary>
        /// Count of rows inserted into the main SQLite table; it drives the 50000-row commit and
        /// the final log line, and being static it is shared by all instances.
        /// </summary>
        private static int icount = 0;

        /// <summary>
        /// Share-level descriptor text from ShareSecurityDescriptor; a value starting with "ERROR :
        /// " means it could not be read, and GetFileList then scans nothing.
        /// </summary>
        private string m_strNTSecurityDescriptor = "";



        private static int iCounter = 0;

        /// <summary>
        /// Set by GetFileList and read by ProcessDirectory and AddFileList as the
        /// Directory.GetFiles pattern.
        /// </summary>
        private string _fileSearchPattern;

        /// <summary>
        /// File rows waiting for the SQL Server bulk insert; flushed with m_Foldertable once the
        /// two together reach 50000 rows.
        /// </summary>
        private DataTable m_FileTable = new DataTable();

        private DataTable m_Foldertable = new DataTable();

        /// <summary>
        /// Text form of m_currDateTime, passed to CSqlDataBase when obtaining the scan id.
        /// </summary>
        private String m_strDateTimePermission = "";

        private string m_strScanName = "";
        private string m_strFileServers = "";
        private string m_strDomainName = "";
        /// <summary>
        /// Full UNC path of the scan root, built in SetParams as "\\" + server + "\" + share path.
        /// </summary>
        private string m_strScanPath = "";
        private string m_strUserName = "";
        private string m_strPasswd = "";
        /// <summary>
        /// Output database path; log file names are built by cutting its last three characters, so
        /// it is expected to end in a three-character suffix such as "db".
        /// </summary>
        private string m_strSqlitePath = "";

        /// <summary>
        /// Stay -1 until GenerateScanId and EnumerateFileServerId succeed on the SQL Server path.
        /// </summary>
        private int m_nScanId = -1;
        private int m_nFileServerId = -1;
        /// <summary>
        /// Owner name to owner id cache for the SQL Server path; cleared whole once it holds 500
        /// entries.
        /// </summary>
        private Dictionary<string, int> m_objOwnerIdDict = new Dictionary<string, int>();
        /// <summary>
        /// Descriptor text to NTFS id cache; on the SQLite path the ids are handed out as Count +
        /// 1, so they run 1, 2, 3 in the order descriptors are first seen.
        /// </summary>
        private Dictionary<string, int> m_objSecurityDescDict = new Dictionary<string, int>();
        private int m_iNtfsId = -1;


        private SqlConnection m_SecuritySqlConnection;

        /// <summary>
        /// True selects the SQLite path (SQLiteHelper); false selects the SQL Server path
        /// (CSqlDataBase and DataTables).
        /// </summary>
        private bool bLocalInsertion = true;
        /// <summary>
        /// From args[8]; only the exact text "FALSE" turns file scanning off, and any other value
        /// keeps it on.
        /// </summary>
        private bool m_bIncludeFiles = true;
        /// <summary>
        /// One helper and connection shared by all workers; every use of it in GetCurrentPermission
        /// is under lockParallel.
        /// </summary>
        private SQLiteHelper m_objSQLiteHelper = new SQLiteHelper();

        /// <summary>
        /// Scan timestamp, set once in GetFileList and stamped into every row.
        /// </summary>
        private DateTime m_currDateTime;

        /// <summary>
        /// Checksum and length of the last descriptor sent to SQL Server, set in
        /// GetUpdatedNtfsSecurityId.
        /// </summary>
        private uint m_iLastNtfsCheckSum = 0;
        private int m_iLastNtfsLength = 0;
        private string m_strErrorFilePath = "";

        /// <summary>
        /// Newline-separated error texts, each added only if not already present; reset per server
        /// in StartScan and written out by WriteOutputToFile.
        /// </summary>
        private string m_strTotalError;

        /// <summary>
        /// True only when args[9] is "0" or "1"; otherwise files get "Not Scanned" in their
        /// classification columns.
        /// </summary>
        private bool m_bScanSensitiveInfo;

        /// <summary>
        /// Passed to the native GetSensitiveInfo, to GetStreamName and to GetNTFSStreams.
        /// </summary>
        private int m_nClassificationType = 1;

        /// <summary>
        /// Native classifier: receives a pointer to a UTF-16 "path:stream" string and returns a
        /// BSTR that GetCurrentPermission splits on '\n', plus a level number and a second value
        /// through the out parameters.
        /// </summary>
        [DllImport("MetaInfoDDC.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string GetSensitiveInfo(IntPtr strFileName, int nClassificationType, out int nRiskLevel, out int nMonVal);


        /// <summary>
        /// Win32 LogonUser returns nonzero on success; SetLastError lets StartScan read the failure
        /// code with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.DLL", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);


        List<string> m_lstDirName = new List<string>();

        /// <summary>
        /// Queue of folder batches for the level-by-level walk: GetFileList works on index 0 and
        /// removes it, while CreateFolderList appends child batches at the end.
        /// </summary>
        private List<FolderListCol> m_ListFolderNameCol = new List<FolderListCol>();


        private string m_strDeepLogFileName = "";

        /// <summary>
        /// Deep logging is enabled only when a DeepLog folder exists next to the database file.
        /// </summary>
        private bool m_bDeepLog = false;

        /// <summary>
        /// Expects at least ten arguments: 1 scan name, 2 domain, 3 server, 4 share-relative path,
        /// 5 and 6 encoded user name and password, 7 SQLite path, 8 include-files flag, 9
        /// classification type; args[0] is not read.
        /// </summary>
        internal void SetParams(string[] args)
        {
            m_strScanName = args[1];
            m_strDomainName = args[2];
            m_strFileServers = args[3];
            // For example, server "fs01" and args[4] "Data\Projects" give "\\fs01\Data\Projects".
            m_strScanPath = "\\\\" + m_strFileServers + "\\" + args[4];
            m_strUserName = DecryptString(args[5]);
            m_strUserName = m_strUserName.Substring(m_strUserName.IndexOf("\\") + 1);
            m_strPasswd = DecryptString(args[6]);
            m_strSqlitePath = args[7];
            if (args[8] == "FALSE")
                m_bIncludeFiles = false;
            else
                m_bIncludeFiles = true;
            string strClassificationType = "";
            // Any value other than "0" or "1" leaves classification off with type 1, and the log
            // line written at 131 is then empty.
            switch (args[9])
            {
                case "0":
                    strClassificationType = "Classification using FSRM";
                    m_bScanSensitiveInfo = true;
                    m_nClassificationType = 0;
                    break;
                case "1":
                    strClassificationType = "Classification using lp_ddc";
                    m_bScanSensitiveInfo = true;
                    m_nClassificationType = 1;
                    break;
            }
            // Must be set before the first WriteErrorLog call; "C:\out\scan.db" gives
            // "C:\out\scan_ERROR.Log".
            m_strErrorFilePath = m_strSqlitePath.Substring(0, m_strSqlitePath.Length - 3) + "_ERROR.Log" ;
            
            // m_bDeepLog is still false here, so these first messages reach only the error log and
            // not the deep log.
            WriteErrorLog(strClassificationType);
            if (m_bIncludeFiles)
            { 
                WriteErrorLog("Scanning All Files and Folders");                
            }
            else
            {
                WriteErrorLog("Scanning Folders only");
            }
            string strPath = m_strSqlitePath.Substring(0, m_strSqlitePath.LastIndexOf('\\') + 1);            
            string strFileName = m_strSqlitePath.Substring(m_strSqlitePath.LastIndexOf('\\') + 1);
            // "scan.db" becomes "scan.Log", the name used inside the DeepLog folder.
            strFileName = strFileName.Substring(0, strFileName.Length - 3) + ".Log";
            if (Directory.Exists(strPath + "DeepLog\\"))
            {
                m_strDeepLogFileName = strPath + "DeepLog\\" + strFileName;
                m_bDeepLog = true;
                // Deleting the old deep log makes each run start with an empty file.
                if (File.Exists(m_strDeepLogFileName))
                {
                    File.Delete(m_strDeepLogFileName);
                }
            }

        }

        public void StartScan()
        {     
            WriteDeepErrorLog("Start Scan.");
            // The loop runs once, over the single configured server.
            string[] files = { m_strFileServers };
            IntPtr admin_token = default(IntPtr);
            foreach (var file in files)
            {
                WriteErrorLog(Directory.GetCurrentDirectory());
                // Reset so the output file holds only this server's errors.
                m_strTotalError = "";
                {
                    // LOGON32_LOGON_NEW_CREDENTIALS
                    if (LogonUser(m_strUserName, m_strDomainName, m_strPasswd, 9, 0, ref admin_token) != 0)
                    {
                        //this guy now can read the ntfs security
                        WindowsIdentity newId = new WindowsIdentity(admin_token);
                        // Impersonation starts here for the rest of the scan; VerifyAccessRights
                        // may log on again and impersonate other credentials.
                        WindowsImpersonationContext impersonatedUser = newId.Impersonate();

                        // Probes the root and, if it cannot be listed, tries credentials stored
                        // for this host; its failures are only deep-logged and the scan goes on.
                        VerifyAccessRights(m_strScanPath);
                        string strMainPath = m_strScanPath;

                        Stopwatch sw = new Stopwatch();
                        sw.Start();

                        if (bLocalInsertion==true)
                        {
                            // The whole scan runs inside one transaction opened here;
                            // GetCurrentPermission commits and reopens it every 50000 rows, and
                            // the commit below closes the last batch.
                            if (m_objSQLiteHelper.CreateDataBase(m_strSqlitePath))
                            {
                                m_objSQLiteHelper.BeginTransaction();
                                GetFileList("*", strMainPath);
                                m_objSQLiteHelper.CommitTransaction();
                                m_objSQLiteHelper.CloseConnection();
                            }
                            else if (m_strTotalError.IndexOf(m_objSQLiteHelper.GetError()) == -1)
                                m_strTotalError += m_objSQLiteHelper.GetError() + "\n";
                        }
                        else
                            GetFileList("*", strMainPath.Trim());
                        GC.Collect();
                        sw.Stop();
                        WriteOutputToFile(m_strTotalError);
                        // Whole seconds by integer division, so 7999 ms logs as 7; icount gives
                        // the number of rows inserted.
                        long s = sw.ElapsedMilliseconds / 1000;
                        WriteErrorLog(s.ToString() + "      " + icount.ToString());

                    }
                    else
                    {
                        // Turns the last Win32 error code into its system message text for both
                        // logs.
                        m_strTotalError = "ERROR : " + m_strDomainName + "\\" + m_strUserName + " : " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        WriteErrorLog(m_strTotalError);
                        WriteOutputToFile(m_strTotalError);
                    }
                }

            }
            WriteDeepErrorLog("Finish Scan.");
        }

        /// <summary>
        /// Decodes passwords read from the HostsList table: reverses the string, then XORs each
        /// character code with 9000 and keeps only the low 8 bits through the byte cast;
        /// Convert.ToByte throws OverflowException for a character above 255.
        /// </summary>
        public static string DecryptStringFSA(string strinput)
        {
            strinput = new string(strinput.Reverse().ToArray());
            int nLength = strinput.Length;
            string strOriginal = "";
            for (int nIndex = 0; nIndex < nLength; nIndex++)
            {
                byte ascWord = Convert.ToByte(strinput[nIndex]);
                int nWord = ascWord;
                nWord ^= 9000;
                ascWord = (byte)nWord;
                strOriginal += (char)ascWord;
            }
            return strOriginal;
        }

        /// <summary>
        /// Decodes the hex-encoded command-line credentials: the string is reversed first, so
        /// "A1B2" is read as the pairs "2B" and "1A", and each pair is parsed as hex, XORed with
        /// 9000 and cut to its low 8 bits.
        /// </summary>
        public static string DecryptString(string input)
        {
            input = new string(input.Reverse().ToArray());
            int nLength = input.Length;
            string strOriginal = "";
            while (input.Length > 0)
            {
                // With an odd length the last single character is parsed alone as one hex digit;
                // non-hex text throws FormatException, which the caller does not catch.
                string byteval = input.Length > 1 ? input.Substring(0, 2) : input;
                input = input.Length > 2 ? input.Substring(2) : "";
                byte ascWord = Convert.ToByte(byteval, 16);
                int nWord = ascWord;
                nWord ^= 9000;
                ascWord = (byte)nWord;
                strOriginal += (char)ascWord;
            }
            return strOriginal;
        }




        /// <summary>
        /// If the path cannot be listed with the current credentials, looks up stored credentials
        /// for the server in a copy of a template database, then logs on with them and impersonates
        /// again.
        /// </summary>
        private void VerifyAccessRights(string strPath)
        {
            try
            {
                {
                    // Paths over 240 characters are moved to the \\?\UNC\ form, which Windows uses
                    // to get past the usual MAX_PATH limit.
                    if (strPath.Length > 240)
                    {
                        strPath = GetWin32LongPath(strPath);
                    }
                    if (strPath.LastIndexOf('\\') != strPath.Length - 1)
                        strPath += '\\';
                    bool bValid = true;
                    try
                    {
                        // Any exception from this listing marks the path as not accessible.
                        Directory.EnumerateDirectories(strPath);
                    }
                    catch (Exception ex)
                    {
                        WriteDeepErrorLog(ex.Message);
                        bValid = false;
                    }
                    if (!bValid)
                    {
                        // Template database under the working directory; it is copied rather than
                        // opened in place, into the Temp folder beside the output database,
                        // overwriting any earlier copy.
                        string strSystemPath = Directory.GetCurrentDirectory() + "\\" + "DBSetting" + "\\" + "FSDB.db";
                        string strToPath = m_strSqlitePath.Substring(0, m_strSqlitePath.LastIndexOf('\\') + 1);
                        string strFileName = m_strSqlitePath.Substring(m_strSqlitePath.LastIndexOf('\\') + 1);
                        // Replaces the last three characters with ".db", so "scan.db" stays
                        // "scan.db".
                        strFileName = strFileName.Substring(0, strFileName.Length - 3) + ".db";                        

                        // Without a Temp folder no lookup happens, and the retry below uses the
                        // credentials from the command line.
                        if (Directory.Exists(strToPath + "Temp\\"))
                        {
                            strToPath = strToPath + "Temp\\" + strFileName;
                            File.Copy(strSystemPath, strToPath, true);
                            if (File.Exists(strToPath))
                            {
                                SQLiteHelper SQLHelperObj = new SQLiteHelper();
                                SQLHelperObj.OpenDatabase(strToPath);

                                // LIKE match on the host name with its quotes doubled; only the
                                // first matching row is read.
                                string strSQLCommand = "Select Logon_Name, Logon_Password from HostsList where Host_Name like '" + UpdateStringBeforeInsertion(m_strFileServers) + "'";
                                System.Data.SQLite.SQLiteDataReader reader = SQLHelperObj.ExecuteAndRetrieveData(strSQLCommand);
                                if (reader != null)
                                {
                                    if (reader.HasRows)
                                    {
                                        reader.Read();
                                        m_strUserName = reader.GetString(0);
                                        m_strPasswd = reader.GetString(1);
                                        // An empty stored password still replaces the user name
                                        // but keeps the domain, and the retry below is then
                                        // skipped.
                                        if (m_strPasswd != "")
                                        {
                                            m_strPasswd = DecryptStringFSA(m_strPasswd);
                                            // "CORP\svc" gives user "svc" and domain "CORP"; a
                                            // name without a backslash leaves the domain
                                            // unchanged.
                                            string[] strSplit = m_strUserName.Split('\\');
                                            m_strUserName = strSplit[strSplit.Length - 1];
                                            if (strSplit.Length > 1)
                                                m_strDomainName = strSplit[0];
                                        }
                                    }
                                    reader.Close();
                                }
                                SQLHelperObj.CloseConnection();
                                SQLHelperObj.Dispose();
                            }
                        }
                        if (m_strPasswd != "")
                        {
                            IntPtr admin_token = default(IntPtr);
                            // LOGON32_LOGON_NEW_CREDENTIALS
                            if (LogonUser(m_strUserName, m_strDomainName, m_strPasswd, 9, 0, ref admin_token) != 0)
                            {
                                WindowsIdentity newId = new WindowsIdentity(admin_token);
                                WindowsImpersonationContext impersonatedUser = newId.Impersonate();
                                // Repeats the probe under the new identity; a failure here lands
                                // in the outer catch and is only deep-logged.
                                Directory.EnumerateDirectories(strPath);
                            }
                        }
                    }
                }

            }
            catch(Exception ex)
            {
                WriteDeepErrorLog(ex.Message);                             
            }
        }

        /// <summary>
        /// Rewrites the output log: two known system messages are reworded or removed, and the file
        /// is deleted and recreated so it holds only this text.
        /// </summary>
        public void WriteOutputToFile(string strTotalError)
        {
            try
            {
                strTotalError = strTotalError.Replace("An unexpected network error occurred", "Failed to Enumerate Sub-folders\\Files");
                strTotalError = strTotalError.Replace("Object reference not set to an instance of an object.", "");
                // "C:\out\scan.db" gives "C:\out\scan.Log".
                string strFileName = m_strSqlitePath.Substring(0, m_strSqlitePath.Length - 3) + ".Log";
                if (File.Exists(strFileName))
                {
                    File.Delete(strFileName);
                }
                if (!File.Exists(strFileName))
                {
                    File.Create(strFileName).Dispose();
                }
                TextWriter tw = new StreamWriter(strFileName, true);
                tw.WriteLine(strTotalError);
                tw.Close();
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Reads the share descriptor first and scans nothing if that fails; otherwise it stamps
        /// the scan time and runs either the SQL Server recursion or the SQLite level-by-level
        /// walk.
        /// </summary>
        public List<string> GetFileList(string fileSearchPattern, string rootFolderPath)
        {            
            WriteDeepErrorLog("Enter GetFileList.");
            try
            {
                _fileSearchPattern = fileSearchPattern;
                ShareSecurityDescriptor objSS = new ShareSecurityDescriptor();
                m_strNTSecurityDescriptor = objSS.GetSecurityDescriptor(rootFolderPath);
                // The error text is added once to m_strTotalError, and the walk below does not
                // run.
                if (m_strNTSecurityDescriptor.StartsWith("ERROR : "))
                {
                    if (m_strTotalError.IndexOf(m_strNTSecurityDescriptor) == -1)
                        m_strTotalError = m_strTotalError + m_strNTSecurityDescriptor + "\n";
                }
                else
                {
                    m_currDateTime = DateTime.Now;
                    m_strDateTimePermission = m_currDateTime.ToString();
                    if (bLocalInsertion==false)
                    {
                        // Connection settings come from the application's appSettings keys.
                        CSqlDataBase objSqlDataBase = new CSqlDataBase(ConfigurationManager.AppSettings["SqlDatabaseName"], ConfigurationManager.AppSettings["SqlServerIP"],
                            ConfigurationManager.AppSettings["SqlUserName"], ConfigurationManager.AppSettings["SqlPassword"], false);
                        objSqlDataBase.CreateFSATables();
                        GenerateScanId(objSqlDataBase);
                        EnumerateFileServerId(objSqlDataBase);
                        // The value returned by GetParentPathID for "\\server" is passed to
                        // AddFileList as its starting depth.
                        int nParentId = GetParentPathID(objSqlDataBase, "\\\\" + m_strFileServers);
                        AddFileList(objSqlDataBase, rootFolderPath, nParentId);
                        // Writes whatever rows are left below the 50000-row threshold.
                        objSqlDataBase.SQLBulkInsertion(ref m_Foldertable, ref m_FileTable);
                    }
                    else
                    {

                        string strParsedPath = "";
                        string strRoot = "";
                        // Records each folder between the share and the scan root; strRoot
                        // receives the share name.
                        ParseParentSecurity(null, rootFolderPath, 0, ref strRoot);                            

                        // Insert into Sqlite database
                        String strCol = "";

                        // Share row with 13 quoted values: share name, scan time, server, share
                        // descriptor, scan name, strParsedPath (empty), five empty values, then
                        // "0" and "0".
                        strCol = "'" + UpdateStringBeforeInsertion(strRoot) + "', '";
                        strCol = strCol + m_currDateTime.ToString() + "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(m_strFileServers) + "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(m_strNTSecurityDescriptor) + "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(m_strScanName) + "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(strParsedPath) + "', '";
                        strCol += "', '";
                        strCol += "', '";
                        strCol += "', '";
                        strCol += "', '";                            
                        strCol += "', '";
                        strCol += "0', '";
                        strCol += "0' ";
                        m_objSQLiteHelper.InsertIntoDb("PER_SEC_SHARE_PER_VER2017", strCol);

                        #region iterrate_folders
                        FolderListCol objFolderListCol = new FolderListCol();
                        objFolderListCol.add(rootFolderPath);
                        m_ListFolderNameCol.Add(objFolderListCol);

                        // Level-by-level walk: each pass queues the subfolders of the head batch
                        // and then records the head batch's folders and files, so a level is
                        // recorded before the batches of the next level.
                        while (m_ListFolderNameCol.Count > 0)
                        {
                            // A batch is closed once it holds more than 200 names, checked after
                            // each folder's children are added; a root with 450 subfolders
                            // therefore yields one batch of 450.
                            CreateFolderList(rootFolderPath, m_ListFolderNameCol[0]);
                            
                            ProcessDirectoryCollection(null, m_ListFolderNameCol[0]);
                            m_ListFolderNameCol.RemoveAt(0);
                        }
                        #endregion

                    }

                }

            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message);
            }
            WriteDeepErrorLog("Exit GetFileList.");
            return _files;
        }

        /// <summary>
        /// Queues the root and calls CreateFolderList on the newest batch until it returns false;
        /// on an exception every batch is marked enumeration-complete so the waits in
        /// ProcessFolderCol can end.
        /// </summary>
        private void EnumFolderCol(string rootFolderPath)
        {
            try
            {
                FolderListCol objFolderListCol = new FolderListCol();

                objFolderListCol.add(rootFolderPath);

                m_ListFolderNameCol.Add(objFolderListCol);
                
                while (m_ListFolderNameCol.Count > 0)
                {

                    if (CreateFolderList(rootFolderPath, m_ListFolderNameCol.Last()) == false)
                        break;
                }
            }
            catch (Exception ex)
            {
                lock (lockError)
                {
                    if (m_strTotalError.IndexOf(ex.Message) == -1)
                    {
                        m_strTotalError = m_strTotalError + ex.Message + "\n";
                    }
                    WriteErrorLog(ex.Message);
                }
                lock (lockFolderListCol)
                {

                    for (int i = 0; i < m_ListFolderNameCol.Count; i++)
                    {
                        m_ListFolderNameCol[i].bFolderEnumComplete = true;
                    }
                }
            }
        }

        /// <summary>
        /// Consumer for EnumFolderCol's queue: records the head batch, waits in 1-second steps
        /// until that batch is marked enumeration-complete, then marks it processed and removes it.
        /// </summary>
        private void ProcessFolderCol()
        {
            try
            {
                Thread.Sleep(1000);
                while (m_ListFolderNameCol.Count > 0)
                {
                    ProcessDirectoryCollection(null, m_ListFolderNameCol.First());
                    while (m_ListFolderNameCol.First().bFolderEnumComplete == false)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    m_ListFolderNameCol.First().bFolderProcessComplete = true;

                    lock (lockFolderListCol)
                    {
                        m_ListFolderNameCol.RemoveAt(0);
                    }
                }

            }
            catch (Exception ex)
            {
                lock (lockError)
                {
                    if (m_strTotalError.IndexOf(ex.Message) == -1)
                    {
                        m_strTotalError = m_strTotalError + ex.Message + "\n";
                    }
                    WriteErrorLog(ex.Message);
                }
            }
        }

        /// <summary>
        /// Records every folder of one batch, running ProcessDirectory on up to 25 folders at once;
        /// batches are never empty, so the log read of index 0 holds.
        /// </summary>
        private void ProcessDirectoryCollection(CSqlDataBase ObjSqlDataBase, FolderListCol objFolderListCol)
        {
            WriteDeepErrorLog("Enter ProcessDirectoryCollection. " + objFolderListCol.m_ListFolderName[0]);
            try
            {
                Parallel.ForEach(objFolderListCol.m_ListFolderName,
                new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 25
                },
                (directory) =>
                {
                    ProcessDirectory(ObjSqlDataBase, directory);
                });
            }
            catch (Exception ex)
            {
                lock (lockError)
                {
                    if (m_strTotalError.IndexOf(ex.Message) == -1)
                    {
                        m_strTotalError = m_strTotalError + ex.Message + "\n";
                    }
                    WriteErrorLog(ex.Message);
                }
            }
            WriteDeepErrorLog("Exit ProcessDirectoryCollection.");
        }

        /// <summary>
        /// Records one folder and, when files are included, each file directly in it, all at depth
        /// 0; a failure in GetFiles leaves the folder row already written but skips its files.
        /// </summary>
        private void ProcessDirectory(CSqlDataBase ObjSqlDataBase, string strFolderPath)
        {            
            // Tracks the item being handled so that the error message names the file or folder
            // that failed.
            string tmpPath = "";
            try
            {
                int nDepth = 0;
                tmpPath = strFolderPath;
                if (strFolderPath.Length > 240)
                {
                    strFolderPath = GetWin32LongPath(strFolderPath);
                }
                if (strFolderPath.LastIndexOf('\\') != strFolderPath.Length - 1)
                    strFolderPath += '\\';

                GetCurrentPermission(ObjSqlDataBase, strFolderPath, true, nDepth, 0);

                if (m_bIncludeFiles)
                {
                    string[] filePath = Directory.GetFiles(strFolderPath, _fileSearchPattern);

                    for (int i = 0; i < filePath.Count(); i++)
                    {
                        tmpPath = filePath[i];
                        if (tmpPath.Length > 240)
                        {
                            tmpPath = GetWin32LongPath(tmpPath);
                        }
                        // The trailing backslash added here is removed again by
                        // GetCurrentPermission before the path is stored.
                        tmpPath = tmpPath + "\\";
                        GetCurrentPermission(ObjSqlDataBase, tmpPath, false, nDepth, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                lock (lockError)
                {
                    string strErrPath = tmpPath.TrimEnd('\\');
                    if (m_strTotalError.IndexOf(strErrPath + "\t" + ex.Message) == -1)
                    {
                        m_strTotalError = m_strTotalError + strErrPath + "\t" + ex.Message + "\n";
                    }
                    WriteErrorLog(strErrPath + "\t" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Lists the immediate subfolders of every folder in one batch, up to 25 at once, and
        /// appends them to the queue as new batches; per-folder errors are recorded and the walk
        /// continues.
        /// </summary>
        private bool CreateFolderList(string rootFolderPath, FolderListCol objFolderListCol)
        {
            WriteDeepErrorLog("Enter CreateFolderList. " + objFolderListCol.m_ListFolderName[0]);
            bool bFolderEnumStatus = false;
            FolderListCol objFolderListColChild = new FolderListCol();
            try
            {                
                if (rootFolderPath.Length > 240)
                {
                    rootFolderPath = GetWin32LongPath(rootFolderPath);
                }
                Parallel.ForEach(objFolderListCol.m_ListFolderName,
                new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 25
                },
                (directory) =>
                {
                    try
                    {
                        if (directory.Length > 240)
                        {
                            directory = GetWin32LongPath(directory);
                        }
                        if (directory.LastIndexOf('\\') != directory.Length - 1)
                            directory += '\\';

                        IEnumerable<string> directoryCol = Directory.EnumerateDirectories(directory);

                        lock (lockParallel)
                        {
                            // AddRange drains the lazily produced sequence here, inside the lock,
                            // so listing errors surface at this point and are caught below; child
                            // order depends on thread timing.
                            objFolderListColChild.m_ListFolderName.AddRange(directoryCol);
                            if (objFolderListColChild.m_ListFolderName.Count > 200)
                            {
                                // The full batch is queued and a new one started, so one folder's
                                // children always land in a single batch.
                                m_ListFolderNameCol.Add(objFolderListColChild);
                                
                                objFolderListColChild = new FolderListCol();                                    
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (lockError)
                        {
                            string strErrMessage = ex.Message.Trim();
                            // This system message is stored as "Path not accessible." instead.
                            if (strErrMessage == "An unexpected network error occurred.")
                                strErrMessage = "Path not accessible.";
                            string strErrPath = directory.TrimEnd('\\');
                            if (m_strTotalError.IndexOf(strErrPath + "\t" + strErrMessage) == -1)
                            {
                                m_strTotalError = m_strTotalError + strErrPath + "\t" + strErrMessage + "\n";
                            }
                            WriteErrorLog(strErrPath + "\t" + strErrMessage);
                        }
                    }
                });
                // Queues the last partly filled batch; an empty batch is never queued.
                if(objFolderListColChild.m_ListFolderName.Count > 0)
                {
                    m_ListFolderNameCol.Add(objFolderListColChild);
                }
                
            }
            catch (Exception ex)
            {
                lock (lockError)
                {
                    string strErrPath = objFolderListCol.m_ListFolderName[0].TrimEnd('\\');
                    if (m_strTotalError.IndexOf(strErrPath + "\t" + ex.Message) == -1)
                    {
                        m_strTotalError = m_strTotalError + strErrPath + "\t" + ex.Message + "\n";
                    }
                    WriteErrorLog(strErrPath + "\t" + ex.Message);
                }
            }
            WriteDeepErrorLog("Exit CreateFolderList.");

            return bFolderEnumStatus;
        }

        /// <summary>
        /// For "\\fs01\Data\Projects" it splits into "fs01", "Data", "Projects", returns "Data" as
        /// the share and records "\\fs01\Data\" only, leaving the scan root to the walk.
        /// </summary>
        private int ParseParentSecurity(CSqlDataBase ObjSqlDataBase, string rootFolderPath, int nDepth, ref string strSharePath)
        {
            rootFolderPath = rootFolderPath.TrimStart('\\');
            string[] strSplit = rootFolderPath.Split('\\');

            string strHost = strSplit[0];

            string strRoot = @"\\" + strHost;

            strSharePath = strSplit[1];
            // The last segment is excluded; with a trailing backslash the last segment is empty,
            // so the scan root is recorded here as well as by the walk.
            for (int iCount = 1; iCount < strSplit.Length - 1; iCount++)
            {
                // Empty segments from doubled backslashes are skipped and do not raise the depth.
                if (strSplit[iCount] != "")
                {
                    strRoot = strRoot + "\\" + strSplit[iCount];

                    GetCurrentPermission(ObjSqlDataBase, strRoot + "\\", true, nDepth, 0);
                    nDepth++;
                }
            }           
            return nDepth;
        }

        private void GenerateScanId(CSqlDataBase ObjSqlDataBase)
        {
            // Failures are swallowed, leaving the scan id at -1.
            try
            {      
                m_nScanId = ObjSqlDataBase.GetScanId(m_strScanName, m_strDateTimePermission, m_strFileServers);
            }
            catch (Exception ex)
            {

            }
        }
        private void EnumerateFileServerId(CSqlDataBase ObjSqlDataBase)
        {
            try
            {                
                m_nFileServerId = ObjSqlDataBase.GetFileServerId(m_nScanId, m_strFileServers);
                string strScanPath = m_strScanPath;
                strScanPath = strScanPath.TrimStart('\\');
                string[] arrString = strScanPath.Split('\\');                
                // The share is the first two segments: "\\fs01\Data\Projects" gives "\\fs01\Data".
                string strShare = @"\\" + arrString[0] + "\\" + arrString[1];
                ObjSqlDataBase.UpdateShareMainTable(m_nScanId, m_strDateTimePermission, strShare, m_nFileServerId.ToString(), m_strNTSecurityDescriptor, "");
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Returns -1 when the lookup throws.
        /// </summary>
        private int GetParentPathID(CSqlDataBase ObjSqlDataBase, string strPath)
        {
            try
            {
                int nParentId = -1;
                nParentId = ObjSqlDataBase.GetParentPathID(m_nScanId, strPath);
                return nParentId;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// Replaces every double backslash with the \\?\UNC\ prefix, so "\\fs01\Data" becomes
        /// "\\?\UNC\fs01\Data"; paths already prefixed, and paths without a double backslash, come
        /// back unchanged.
        /// </summary>
        private string GetWin32LongPath(string path)
        {
            try
            {
                if (!path.StartsWith(@"\\?\UNC\"))
                {
                    path = path.Replace(@"\\", @"\\?\UNC\");
                }
            }
            catch (Exception ex)
            {

                
            }
            return path;
        }

        /// <summary>
        /// Depth-first recursion for the SQL Server path: records the folder at nDepth, its files
        /// at nDepth + 1, then recurses into each subfolder with nDepth + 1, up to 20 at once per
        /// level.
        /// </summary>
        private void AddFileList(CSqlDataBase ObjSqlDataBase, string rootFolderPath, int nDepth)
        {
            try
            {
                // Converting once here means the file and subfolder paths returned below already
                // carry the prefix.
                if (rootFolderPath.Length > 240)
                {
                    rootFolderPath = GetWin32LongPath(rootFolderPath);
                }
                GetCurrentPermission(ObjSqlDataBase, rootFolderPath, true, nDepth, 0);
                nDepth++;

                if (m_bIncludeFiles)
                {
                    string[] filePath = Directory.GetFiles(rootFolderPath, _fileSearchPattern);
                    for (int i = 0; i < filePath.Count(); i++)
                    {
                        if (filePath[i].Length > 240)
                        {
                            filePath[i] = GetWin32LongPath(filePath[i]);
                        }
                        GetCurrentPermission(ObjSqlDataBase, filePath[i], false, nDepth, 0);
                    }
                }
                //Directories
                IEnumerable<string> directoryCol = Directory.EnumerateDirectories(rootFolderPath);
                ParallelOptions objParallelOptions = new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 20
                };
                Parallel.ForEach(directoryCol, objParallelOptions, (directory) =>
                    {
                        AddFileList(ObjSqlDataBase, directory, nDepth);
                    });
            }            
            catch (Exception ex)
            {
                lock (lockError)
                {
                    string strErrPath = rootFolderPath.TrimEnd('\\');
                    if (m_strTotalError.IndexOf(strErrPath + "\t" + ex.Message) == -1)
                    {
                        m_strTotalError = m_strTotalError + strErrPath + "\t" + ex.Message + "\n";
                    }
                    WriteErrorLog(strErrPath + "\t" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the cached owner id or asks SQL Server for it; -1 results are not cached and are
        /// looked up again next time. Its only caller holds lockParallel around it.
        /// </summary>
        internal int GetOwnerId(CSqlDataBase objSqlDataBase, string strOwner)
        {
            int nOwnerID = -1;
            try
            {
                if (m_objOwnerIdDict.ContainsKey(strOwner))
                {
                    m_objOwnerIdDict.TryGetValue(strOwner, out nOwnerID);
                }
                else
                {
                    nOwnerID = objSqlDataBase.GetOwnerId(m_nScanId, strOwner);
                    if(nOwnerID!=-1)
                    {
                        // The whole cache is dropped at 500 entries, so memory stays bounded at
                        // the cost of new lookups.
                        if (m_objOwnerIdDict.Count >= 500)
                        {
                            m_objOwnerIdDict.Clear();                            
                        }
                        m_objOwnerIdDict.Add(strOwner,nOwnerID);
                    }
                }
            }
            catch (Exception ex)
            {
                return nOwnerID;
            }
            return nOwnerID;
        }


        /// <summary>
        /// Maps descriptor text to an NTFS id, storing new descriptors with their checksum and
        /// length; it runs under lockParallelNtfsIdInsert, which keeps Count + 1 unique.
        /// </summary>
        private int GetUpdatedNtfsSecurityId(CSqlDataBase ObjSqlDataBase, string strSecurityDescriptor)
        {
            int iNtfsId = -1;
            try
            {
                uint iCheckSum = CalculateChecksum(strSecurityDescriptor);
                if (m_objSecurityDescDict.ContainsKey(strSecurityDescriptor))
                {
                    m_objSecurityDescDict.TryGetValue(strSecurityDescriptor, out iNtfsId);
                }
                else
                {
                    int nLength = strSecurityDescriptor.Length;
                    if (bLocalInsertion)
                    { 
                        // If the insert throws, the catch returns -1 before the cache grows, so
                        // the caller's retry uses the same id again.
                        m_iNtfsId = m_objSecurityDescDict.Count + 1;
                        // lockParallel guards the helper, which the row inserts use too
                        lock (lockParallel)
                            m_objSQLiteHelper.InsertNtfsDescriptor(m_iNtfsId, iCheckSum, nLength, strSecurityDescriptor);
                    }
                    else
                    {
                        m_iNtfsId = ObjSqlDataBase.GetNtfsId(m_nScanId, iCheckSum, nLength, strSecurityDescriptor);
                        m_iLastNtfsCheckSum = iCheckSum;
                        m_iLastNtfsLength = nLength;
                    }
                    
                    
                    iNtfsId = m_iNtfsId;
                    // A -1 id is never cached, so that descriptor is tried again on the next item.
                    if (iNtfsId != -1)
                    {
                        m_objSecurityDescDict.Add(strSecurityDescriptor, iNtfsId);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteDeepErrorLog(ex.Message);
                return iNtfsId;
            }
            return iNtfsId;
        }

        /// <summary>
        /// Sum of the ASCII bytes kept to the low 8 bits: "AB" gives 65 + 66 = 131, an empty string
        /// gives 0, and non-ASCII characters count as '?' (63).
        /// </summary>
        private uint CalculateChecksum(string dataToCalculate)
        {
            Byte[] byCharEncoder = System.Text.Encoding.ASCII.GetBytes(dataToCalculate);
            uint uCheckSum = 0;

            foreach (Byte byToEncode in byCharEncoder)
            {
                uCheckSum += byToEncode;
            }
            uCheckSum = uCheckSum & 0xFF;
            return uCheckSum;
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal: "it's"
        /// becomes "it''s"; a null input comes back as null.
        /// </summary>
        internal string UpdateStringBeforeInsertion(string str)
        {
            try
            {
                str = str.Replace("'", "''");
                return str;
            }
            catch (Exception ex)
            {

            }
            return str;
        }

        /// <summary>
        /// Builds and stores the row for one folder or file: timestamps, descriptor, owner,
        /// Everyone and propagation flags, NTFS id, and for files the size and classification, then
        /// inserts it into SQLite or adds it to a DataTable.
        /// </summary>
        private void GetCurrentPermission(CSqlDataBase ObjSqlDataBase, string str_FilePath, bool bIsFolder, int nDepth, int iCurrentId)
        {
            // Starts as the path, is reused as the trimmed path for the classifier and finally
            // holds the SQLite value list.
            string strCol = str_FilePath;
            try
            {
                int nIsFolder = 1;
                int nNTFSID = -1;
                string strOwner = "";
                string strSecurityDescriptor = "";
                int nParentID = -1;
                string strRiskLevelSIT = "todo";
                string strSensitiveFileType = "";
                string strSensitiveInfoType = "";
                int nMonVal = 0 ;
                int nLevelNo = 0;
                int nMyLevel = -1;
                int nParentLevel = -1;
                
                
                try
                {
                    // The stored access time is the later of last access and last write; if either
                    // call throws, the outer try catches it and no row is written.
                    DateTime dtAccessTime = System.IO.File.GetLastAccessTime(str_FilePath);
                    DateTime dtLastWriteTime = System.IO.File.GetLastWriteTime(str_FilePath);
                    if (dtLastWriteTime > dtAccessTime)
                        dtAccessTime = dtLastWriteTime;
                    
                    long fileSizeInBytes = 0;

                    int nEveryone = 0;
                    int nPropagatingAces = 0;
                    
                    try
                    {
                        FileFolderSecurityDetail objNTFS = new FileFolderSecurityDetail(str_FilePath, bIsFolder);
                        strSecurityDescriptor = objNTFS.m_strSecurityDescriptor;
                        // A blank descriptor is read once more after 10 ms; a second blank is kept
                        // as it is.
                        if (strSecurityDescriptor.Length == 0)
                        {                            
                            WriteDeepErrorLog(str_FilePath + " : Blank Descriptor");
                            System.Threading.Thread.Sleep(10);
                            objNTFS = new FileFolderSecurityDetail(str_FilePath, bIsFolder);
                            strSecurityDescriptor = objNTFS.m_strSecurityDescriptor;
                        }
                        strOwner = objNTFS.m_strOwner;
                        nEveryone = objNTFS.m_nEveryone;
                        // Any ":P" anywhere in the descriptor text sets the propagation flag to 1.
                        if (strSecurityDescriptor.IndexOf(":P") >= 0)
                            nPropagatingAces = 1;
                        if (!bIsFolder)
                        {
                            nIsFolder = 0;
                            fileSizeInBytes = objNTFS.GetFileSize();
                                                        
                            if (m_bScanSensitiveInfo)
                            {
                                // Files of zero bytes or less skip the classifier and get fixed
                                // "No Sensitive Content" values.
                                if (fileSizeInBytes <= 0)
                                {
                                    strSensitiveFileType = "No Sensitive Content";
                                    strSensitiveInfoType = "N\\A";                                   
                                }
                                else
                                {
                                    string strSensitiveOut = "";
                                    IntPtr ptr = IntPtr.Zero;
                                    // This branch converts at 200 characters, not the 240 used
                                    // elsewhere.
                                    if (str_FilePath.Length > 200)
                                    {
                                        str_FilePath = GetWin32LongPath(str_FilePath);
                                    }
                                    try
                                    {  
                                        // The trailing backslash added by ProcessDirectory is
                                        // removed so that ":" and the stream name form an NTFS
                                        // alternate data stream path.
                                        if (str_FilePath.LastIndexOf('\\') == str_FilePath.Length - 1)
                                            strCol = str_FilePath.Remove(str_FilePath.LastIndexOf('\\'));                                    
                                        string strStreamName = FileFolderSecurityDetail.GetStreamName(m_nClassificationType);
                                        // StringToHGlobalUni allocates unmanaged UTF-16 memory,
                                        // which the finally block frees; FreeHGlobal does nothing
                                        // with IntPtr.Zero.
                                        ptr = Marshal.StringToHGlobalUni(strCol + ":" + strStreamName);
                                        strSensitiveOut = GetSensitiveInfo(ptr, m_nClassificationType, out nLevelNo, out nMonVal);
                                    }
                                    catch (Exception ex)
                                    {
                                        lock (lockError)
                                        {
                                            WriteErrorLog(str_FilePath + "\t" + ex.Message);
                                        }
                                        //Read NTFS
                                        strSensitiveOut = objNTFS.GetNTFSStreams(m_nClassificationType);
                                    }
                                    finally
                                    {
                                        Marshal.FreeHGlobal(ptr);
                                    }
                                    // One newline gives type and info (an empty type means no
                                    // sensitive content), no newline gives "No Sensitive Content",
                                    // and with more than one newline neither case applies, so both
                                    // fields stay empty.
                                    string[] strSensitiveInfo = strSensitiveOut.Split('\n');
                                    switch (strSensitiveInfo.Count())
                                    {
                                        case 2:
                                            strSensitiveFileType = strSensitiveInfo[0];
                                            if (strSensitiveFileType.Length == 0)
                                            {
                                                strSensitiveFileType = "No Sensitive Content";
                                                strSensitiveInfoType = "N/A<IXDELOR_CPS>";
                                            }
                                            else
                                                strSensitiveInfoType = strSensitiveInfo[1];
                                            break;
                                        case 1:
                                            strSensitiveFileType = "No Sensitive Content";
                                            strSensitiveInfoType = "N/A<IXDELOR_CPS>";
                                            break;
                                        case 0:
                                            strSensitiveFileType = "N/A";
                                            strSensitiveInfoType = "N/A<IXDELOR_CPS>";
                                            break;
                                    }
                                }

                                // For classified files the depth column takes the level number
                                // from the classifier instead of the walk depth.
                                nDepth = nLevelNo;
                            }
                            else
                            {
                                strSensitiveFileType = "Not Scanned";
                                strSensitiveInfoType = "Not Scanned";                               
                            }
                        }

                        lock (lockParallelNtfsIdInsert)
                        {
                            nNTFSID = GetUpdatedNtfsSecurityId(ObjSqlDataBase, strSecurityDescriptor);
                            // One retry after 10 ms; a second -1 is stored as the row's NTFS id.
                            if (nNTFSID == -1)
                            {
                                System.Threading.Thread.Sleep(10);
                                nNTFSID = GetUpdatedNtfsSecurityId(ObjSqlDataBase, strSecurityDescriptor);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file whose security details fail still gets a row, with its size taken
                        // from FileInfo and "Failed to read" texts; if FileInfo also throws, the
                        // outer catch skips the row.
                        if (!bIsFolder)
                        {
                            nIsFolder = 0;
                            fileSizeInBytes = new FileInfo(str_FilePath).Length;
                            strSensitiveFileType = "Failed to read";
                            strSensitiveInfoType = "Failed to read";
                            strOwner = "Failed to read";
                        }
                        
                        lock (lockError)
                        {
                            WriteErrorLog(str_FilePath + "\t" + ex.Message);
                        }
                    }
                    

                    if (bLocalInsertion==true)
                    {
                        // The stored path goes back from the \\?\UNC\ form to "\\" and loses its
                        // trailing backslash, so rows carry plain UNC paths.
                        if (str_FilePath.StartsWith(@"\\?\UNC\"))
                        {
                            str_FilePath = str_FilePath.Replace(@"\\?\UNC\", @"\\");
                        }
                        if (str_FilePath.LastIndexOf('\\') == str_FilePath.Length - 1)
                            str_FilePath = str_FilePath.Remove(str_FilePath.LastIndexOf('\\'));
                        // 19 quoted values in table column order: path, folder flag, scan time,
                        // access time, Everyone, propagation, server, owner, NTFS id, risk, scan
                        // name, size, three empty values, file type, info type, depth, and the
                        // classifier's second value; dates use the current culture's ToString
                        // format.
                        strCol = "'" + UpdateStringBeforeInsertion(str_FilePath) + "', '";
                        strCol = strCol + nIsFolder.ToString() + "', '";
                        strCol = strCol + m_currDateTime.ToString() + "', '";
                        strCol = strCol + dtAccessTime.ToString() + "', '";
                        strCol = strCol + nEveryone.ToString() + "', '";
                        strCol = strCol + nPropagatingAces.ToString() + "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(m_strFileServers) + "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(strOwner) + "', '";
                        strCol = strCol + nNTFSID.ToString() + "', '";
                        strCol = strCol + strRiskLevelSIT + "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(m_strScanName) + "', '";
                        strCol = strCol + fileSizeInBytes.ToString() + "', '";
                        strCol += "', '";
                        strCol += "', '";                        
                        strCol += "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(strSensitiveFileType) + "', '";
                        strCol = strCol + UpdateStringBeforeInsertion(strSensitiveInfoType) + "', '";
                        strCol = strCol + nDepth.ToString() + "', '";
                        strCol = strCol + nMonVal.ToString() + "' ";                 
                    }

                    lock (lockParallel)
                    {
                        if (bLocalInsertion == true)
                        {
                            m_objSQLiteHelper.InsertIntoDb("PER_SEC_MAIN_FSA_VER2017", strCol);
                            // icount is checked before it is increased, so the first insert
                            // (icount 0) commits at once and later commits come when icount
                            // reaches 50000, 100000 and so on.
                            if (icount % 50000 == 0)
                            {
                                m_objSQLiteHelper.CommitTransaction();
                                WriteErrorLog(icount.ToString() + " items processed. ");
                                GC.Collect();
                                m_objSQLiteHelper.BeginTransaction();
                            }
                            icount += 1;
                        }
                        else
                        {
                            int nFileType = 2;//Files
                            string strUUID = "";
                            int nScanPolicy = 0; //InActive
                            // The name is the text after the last backslash, so a path ending in a
                            // backslash gives an empty name.
                            string strFilename = str_FilePath.Substring(str_FilePath.LastIndexOf('\\') + 1);
                            int nOwnerId = -1;
                            nOwnerId = GetOwnerId(ObjSqlDataBase, strOwner);
                            // Parent id, levels and UUID fields are fixed placeholders (-1 and
                            // empty) in the 22-value row handed to CreateDataTable.
                            object[] itemArray = new object[] {0, nParentID, m_currDateTime, m_nFileServerId, nFileType, strFilename, m_nScanId, dtAccessTime,
                                                            nEveryone, nPropagatingAces, nOwnerId, nNTFSID, nMyLevel, fileSizeInBytes, nParentLevel, strUUID, strUUID, strUUID,
                                                            strSensitiveFileType, strSensitiveInfoType, nScanPolicy, iCurrentId };
                            if (bIsFolder)
                            {
                                ObjSqlDataBase.CreateDataTable(ref m_Foldertable, itemArray);
                            }
                            else
                            {
                                ObjSqlDataBase.CreateDataTable(ref m_FileTable, itemArray);
                            }
                            // Flushes both tables once they hold 50000 rows together, then clears
                            // them so rows are not sent twice.
                            if (m_FileTable.Rows.Count + m_Foldertable.Rows.Count >= 50000)
                            {
                                ObjSqlDataBase.SQLBulkInsertion(ref m_Foldertable, ref m_FileTable);
                                m_Foldertable.Rows.Clear();
                                m_FileTable.Rows.Clear();
                                GC.Collect();
                            }
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    lock (lockError)
                    {
                        string strErrPath = str_FilePath.TrimEnd('\\');
                        if (m_strTotalError.IndexOf(strErrPath + "\t" + ex.Message) == -1)
                        {
                            m_strTotalError = m_strTotalError + strErrPath + "\t" + ex.Message + "\n";
                        }
                        WriteErrorLog(strErrPath + "\t" + ex.Message);
                    }
                }
            }            
            catch (Exception ex)
            {
                lock (lockError)
                {
                    string strErrPath = str_FilePath.TrimEnd('\\');
                    if (m_strTotalError.IndexOf(strErrPath + "\t" + ex.Message) == -1)
                    {
                        m_strTotalError = m_strTotalError + strErrPath + "\t" + ex.Message + "\n";
                    }
                    WriteErrorLog(strErrPath + "\t" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Bytes divided by 1024 twice, so 15728640 bytes gives 15; returns 0 if the file cannot be
        /// read.
        /// </summary>
        public double GetFileSizeInMB(string str_FilePath)
        {
            double nFileSize = 0;
            try
            {
                System.IO.FileInfo objFileInfo = new System.IO.FileInfo(str_FilePath);
                long fileSize = objFileInfo.Length;
                nFileSize = fileSize / 1024f / 1024f;
            }
            catch (Exception ex)
            {

            }
            return nFileSize;
        }

        /// <summary>
        /// Mirrors each message to the deep log, deletes the error log once it passes 10 MB, then
        /// appends a time-stamped line; all failures are swallowed.
        /// </summary>
        public void WriteErrorLog(string errLog)
        {
            WriteDeepErrorLog(errLog);
            try
            {
                
                if (File.Exists(m_strErrorFilePath))
                {
                    if (GetFileSizeInMB(m_strErrorFilePath) > 10)
                    {
                        File.Delete(m_strErrorFilePath);
                    }
                }
                if (!File.Exists(m_strErrorFilePath))
                {
                    File.Create(m_strErrorFilePath).Dispose();
                }

                TextWriter tw = new StreamWriter(m_strErrorFilePath, true);
                tw.WriteLine(DateTime.Now.ToString() + "   " + errLog);
                tw.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Does nothing unless SetParams found a DeepLog folder; otherwise it uses the same 10 MB
        /// delete-and-restart rule as WriteErrorLog.
        /// </summary>
        public void WriteDeepErrorLog(string errLog)
        {
            if(m_bDeepLog == false)
            {
                return;
            }
            try
            {

                
                if (File.Exists(m_strDeepLogFileName))
                {
                    if (GetFileSizeInMB(m_strDeepLogFileName) > 10)
                    {
                        File.Delete(m_strDeepLogFileName);
                    }
                }
                if (!File.Exists(m_strDeepLogFileName))
                {
                    File.Create(m_strDeepLogFileName).Dispose();
                }

                TextWriter tw = new StreamWriter(m_strDeepLogFileName, true);
                tw.WriteLine(DateTime.Now.ToString() + "   " + errLog);
                tw.Close();
            }
            catch (Exception ex)
            {
            }
        }

        



        int iTotalThreadCount = 1;
        

    }

}
