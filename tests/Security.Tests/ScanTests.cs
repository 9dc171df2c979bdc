/*
 * Runs whole scans and reads the results back from the SQLite database and the log files the scan
 * writes into a sibling -out folder. Each test gets a fresh share folder with subfolders a and b.
 * Scan passes arguments in the order SetParams reads them, and ObjectRows joins each scanned
 * object to its descriptor row. That join lets the assertions see the path, class, owner, Everyone
 * flag, size, SDDL and the four reserve columns.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TordaTor;
using Xunit;

namespace Security.Tests
{
    // Scans of a share under /tmp (server "tmp"), through SetParams and StartScan as Program joins them.
    public class ScanTests : IDisposable
    {
        /// <summary>
        /// A random name keeps repeated or parallel runs from sharing a share folder or an output
        /// database.
        /// </summary>
        readonly string m_strShare = "sec-" + Guid.NewGuid().ToString("N");
        readonly string m_strShareDir, m_strOutDir;

        public ScanTests()
        {
            m_strShareDir = "/tmp/" + m_strShare;
            m_strOutDir = m_strShareDir + "-out";
            Directory.CreateDirectory(m_strShareDir + "/a");
            Directory.CreateDirectory(m_strShareDir + "/b");
            Directory.CreateDirectory(m_strOutDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_strShareDir, true);
            Directory.Delete(m_strOutDir, true);
        }

        void Scan(string strShare, string strIncludeFiles, string strClassification)
        {
            ScanPerm objScanPerm = new ScanPerm();
            // Both credential slots get the hex form that CredentialTests shows reading as
            // scanner. The UNC database path points into the -out folder, where the tests later
            // open Scan1.db and the log files.
            objScanPerm.SetParams(new[] { "", "Scan1", "WORKGROUP", "tmp", strShare, "A5D4646494B4B5", "A5D4646494B4B5",
                "\\\\tmp\\" + Path.GetFileName(m_strOutDir) + "\\Scan1.db", strIncludeFiles, strClassification });
            objScanPerm.StartScan();
        }

        static string Run(string strFile, string strArgs)
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child
            // process. Trim removes the newline that id prints.
            Process process = Process.Start(new ProcessStartInfo(strFile, strArgs) { UseShellExecute = false, RedirectStandardOutput = true });
            string strOut = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return strOut;
        }

        // each row of the query as the text of its columns
        List<string[]> Query(string strDb, string strSql)
        {
            List<string[]> rows = new List<string[]>();
            // Each query opens and disposes its own connection, so the database file is not held
            // open between scans.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + strDb))
            {
                connection.Open();
                using (SQLiteDataReader reader = new SQLiteCommand(strSql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string[] row = new string[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = Convert.ToString(reader.GetValue(i));
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        List<string[]> ObjectRows()
        {
            // Ordering by path puts the share root first, followed by a, a/open.txt, b and
            // b/closed.txt.
            return Query(m_strOutDir + "/Scan1.db", "select ObjectPath, ObjectClass, Owner, bEveryone, ObjectSize, Descriptor, ReserveMax1, ReserveMax2, ReserveInt1, ReserveInt2 " +
                "from PER_SEC_MAIN_FSA_VER2017 left join tblOBJECTNTFS on NTSecurity = ID order by ObjectPath");
        }

        [Fact]
        public void ScanWritesTheShareAndEachFolderAndFileWithItsSecurity()
        {
            File.WriteAllText(m_strShareDir + "/a/open.txt", "hello");
            File.WriteAllText(m_strShareDir + "/b/closed.txt", "abc");
            // Fixed modes make the expected SDDL predictable, with the owner and group SIDs built
            // from the numeric uid and gid. Mode 644 gives owner 0x12019f, group 0x120089 and
            // Everyone 0x120089. Mode 640 adds no WD entry, so that file's bEveryone is 0.
            Run("chmod", "755 " + m_strShareDir + " " + m_strShareDir + "/a " + m_strShareDir + "/b");
            Run("chmod", "644 " + m_strShareDir + "/a/open.txt");
            Run("chmod", "640 " + m_strShareDir + "/b/closed.txt");
            string strUid = Run("id", "-u"), strGid = Run("id", "-g");
            string strOwnerSid = "S-1-22-1-" + strUid, strGroupSid = "S-1-22-2-" + strGid;
            string strHead = "O:" + strOwnerSid + "G:" + strGroupSid + "D:(A;;0x12019f;;;" + strOwnerSid + ")(A;;0x120089;;;" + strGroupSid + ")";
            string strFolder = "O:" + strOwnerSid + "G:" + strGroupSid + "D:(A;;0x1201bf;;;" + strOwnerSid + ")(A;;0x1200a9;;;" + strGroupSid + ")(A;;0x1200a9;;;WD)";
            string strOwner = "Unix User\\" + Run("id", "-un");

            // TRUE includes files. Type 2 is not 1, so the FSRM stream is the one consulted; these
            // files have no such stream, and the rows show Not Scanned.
            Scan(m_strShare, "TRUE", "2");

            List<string[]> shares = Query(m_strOutDir + "/Scan1.db", "select ShareName, ServerName, ScanName, ShareSecurity from PER_SEC_SHARE_PER_VER2017");
            Assert.Single(shares);
            // The share row carries the same SDDL as the share root folder, which is mode 755.
            Assert.Equal(new[] { m_strShare, "tmp", "Scan1", strFolder }, shares[0]);

            List<string[]> rows = ObjectRows();
            // There are five rows: the share root, a, b and the two files.
            Assert.Equal(5, rows.Count);
            // Folders have class 1 and size 0. The 755 mode grants Everyone, so bEveryone is 1.
            Assert.Equal(new[] { "1", strOwner, "1", "0", strFolder }, rows[0].Skip(1).Take(5).ToArray());
            Assert.EndsWith(m_strShare, rows[0][0]);
            Assert.EndsWith("a", rows[1][0]);
            Assert.Equal(new[] { "1", strOwner, "1", "0", strFolder }, rows[1].Skip(1).Take(5).ToArray());
            Assert.EndsWith("open.txt", rows[2][0]);
            // The file has class 0 and a size of 5, the byte count of hello.
            Assert.Equal(new[] { "0", strOwner, "1", "5", strHead + "(A;;0x120089;;;WD)", "Not Scanned", "Not Scanned" }, rows[2].Skip(1).Take(7).ToArray());
            Assert.EndsWith("b", rows[3][0]);
            Assert.EndsWith("closed.txt", rows[4][0]);
            Assert.Equal(new[] { "0", strOwner, "0", "3", strHead }, rows[4].Skip(1).Take(5).ToArray());
            Assert.True(File.Exists(m_strOutDir + "/Scan1.Log"));
            // Even a scan with no errors writes its mode line to the _ERROR log.
            Assert.Contains("Scanning All Files and Folders", File.ReadAllText(m_strOutDir + "/Scan1_ERROR.Log"));

            // The rescan into the same database leaves only the three folder rows, so file rows
            // from the earlier scan do not survive it.
            Scan(m_strShare, "FALSE", "2");
            Assert.Equal(new[] { "1", "1", "1" }, ObjectRows().ConvertAll(row => row[1]));
        }

        [Fact]
        public void EachRowOfAShareWithManyDescriptorsKeepsItsOwnDescriptor()
        {
            // Each folder d0 to d511 gets its own octal mode, for example i=8 gives 10 and i=511
            // gives 777, and holds an empty file f. That produces many different descriptors.
            Run("sh", "-c 'cd " + m_strShareDir + " && for i in $(seq 0 511); do mkdir d$i && touch d$i/f && chmod $(printf %o $i) d$i; done'");

            Scan(m_strShare, "TRUE", "2");

            List<string[]> rows = ObjectRows();
            // The count is 3 for the share root, a and b, plus a folder and a file for each of the
            // 512 values of i.
            Assert.Equal(3 + 2 * 512, rows.Count);
            // No object may lose its descriptor through the left join.
            Assert.DoesNotContain(rows, row => row[5] == "");
            // Equal counts mean every stored descriptor is unique: objects with the same SDDL
            // share one row instead of duplicating it.
            Assert.Equal(Query(m_strOutDir + "/Scan1.db", "select count(distinct Descriptor) from tblOBJECTNTFS")[0][0],
                Query(m_strOutDir + "/Scan1.db", "select count(*) from tblOBJECTNTFS")[0][0]);
        }

        [Fact]
        public void ClassificationReadsTheLpDdcStreamAndMarksEmptyFiles()
        {
            File.WriteAllText(m_strShareDir + "/a/pii.txt", "data");
            // Type 1 reads the lp_ddc stream, whose four lines are expected to fill ReserveMax1,
            // ReserveMax2, ReserveInt1 and ReserveInt2 in that order.
            File.WriteAllText(m_strShareDir + "/a/pii.txt:lp_ddc", "PII\nSSN<IXDELOR_CPS>Email\n3\n250\n");
            File.WriteAllText(m_strShareDir + "/a/empty.txt", "");

            Scan(m_strShare, "TRUE", "1");

            List<string[]> rows = ObjectRows();
            Assert.Equal(new[] { "PII", "SSN<IXDELOR_CPS>Email", "3", "250" }, rows.Single(row => row[0].EndsWith("pii.txt")).Skip(6).ToArray());
            // A zero-length file gets No Sensitive Content in ReserveMax1.
            Assert.Equal("No Sensitive Content", rows.Single(row => row[0].EndsWith("empty.txt"))[6]);
        }

        [Fact]
        public void MissingShareIsReportedInTheLogAndNotScanned()
        {
            // A share that doesn't exist only produces a log entry and writes no rows to either
            // table.
            Scan(m_strShare + "-missing", "TRUE", "1");

            Assert.StartsWith("ERROR : tmp\\" + m_strShare + "-missing : ", File.ReadAllText(m_strOutDir + "/Scan1.Log"));
            Assert.Empty(ObjectRows());
            Assert.Empty(Query(m_strOutDir + "/Scan1.db", "select * from PER_SEC_SHARE_PER_VER2017"));
        }

        [Fact]
        public void UnlistableShareFallsBackToTheHostsStoredCredentials()
        {
            string strWork = m_strOutDir + "/work";
            Directory.CreateDirectory(strWork + "/DBSetting");
            Directory.CreateDirectory(m_strOutDir + "/Temp");
            // The template database from the build output receives a HostsList row for server tmp
            // whose password is in the stored character form.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DBSetting/FSDB.db"), strWork + "/DBSetting/FSDB.db");
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + strWork + "/DBSetting/FSDB.db"))
            {
                connection.Open();
                SQLiteCommand command = new SQLiteCommand("insert into HostsList values (@host, @name, @password)", connection);
                command.Parameters.AddWithValue("@host", "tmp");
                command.Parameters.AddWithValue("@name", "WORKGROUP\\scanner");
                command.Parameters.AddWithValue("@password", "ZMFFIK[");
                command.ExecuteNonQuery();
            }
            string strCurrent = Directory.GetCurrentDirectory();
            // The scan is expected to find DBSetting relative to the current directory. The
            // finally block restores it so a failing scan cannot leave later tests in the wrong
            // directory.
            Directory.SetCurrentDirectory(strWork);
            try
            {
                Scan(m_strShare + "-missing", "TRUE", "1");
            }
            finally
            {
                Directory.SetCurrentDirectory(strCurrent);
            }

            // After the share cannot be listed, the host's stored row is expected to appear
            // unchanged in a Temp copy of the database beside the output.
            Assert.Equal(new[] { "tmp", "WORKGROUP\\scanner", "ZMFFIK[" }, Query(m_strOutDir + "/Temp/Scan1.db", "select * from HostsList").Single());
        }

        [Fact]
        public void DeepLogFolderGetsTheScanSteps()
        {
            // The presence of a DeepLog folder under the output folder is what makes the scan
            // write its step log there.
            Directory.CreateDirectory(m_strOutDir + "/DeepLog");

            Scan(m_strShare, "FALSE", "2");

            string[] lines = File.ReadAllLines(m_strOutDir + "/DeepLog/Scan1.Log");
            Assert.EndsWith("Start Scan.", lines.First());
            Assert.EndsWith("Finish Scan.", lines.Last());
        }
    }
}
