/*
 * Unit checks of the scan's building blocks, each run against a fresh folder under /tmp that the
 * constructor creates and Dispose deletes recursively. Paths are passed in UNC form with tmp as
 * the server, which is the form the scan code receives.
 */
using System;
using System.IO;
using TordaTor;
using Xunit;

namespace Security.Tests
{
    public class RuleTests : IDisposable
    {
        readonly string m_strDir = "/tmp/sec-" + Guid.NewGuid().ToString("N");

        public RuleTests()
        {
            Directory.CreateDirectory(m_strDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_strDir, true);
        }

        [Fact]
        public void GetNTFSStreamsReturnsTheFirstTwoLinesOfTheTypesStream()
        {
            File.WriteAllText(m_strDir + "/f.txt", "data");
            File.WriteAllText(m_strDir + "/f.txt:lp_ddc", "PII\nSSN\n3\n250\n");
            // The trailing backslash exercises the constructor's trim. Without that trim the
            // stream path would have a backslash just before the colon.
            FileFolderSecurityDetail objNTFS = new FileFolderSecurityDetail("\\\\tmp\\" + Path.GetFileName(m_strDir) + "\\f.txt\\", false);

            Assert.Equal("PII\nSSN", objNTFS.GetNTFSStreams(1));
            // Type 0 selects the FSRM stream, which this file doesn't have, so the read throws and
            // returns an empty string.
            Assert.Equal("", objNTFS.GetNTFSStreams(0));
        }

        [Fact]
        public void FileFolderSecurityDetailOfAMissingPathIsBlank()
        {
            FileFolderSecurityDetail objNTFS = new FileFolderSecurityDetail("\\\\tmp\\" + Path.GetFileName(m_strDir) + "\\none\\", true);

            Assert.Equal("", objNTFS.m_strSecurityDescriptor);
            Assert.Equal("", objNTFS.m_strOwner);
            Assert.Equal(0, objNTFS.m_nEveryone);
        }

        [Fact]
        public void SQLiteHelperFailsToOpenADatabaseItCannotReachAndDisposesWithoutOne()
        {
            new SQLiteHelper().Dispose();

            // The none folder does not exist, so opening the database reports false instead of
            // throwing.
            Assert.False(new SQLiteHelper().OpenDatabase(m_strDir + "/none/FSDB.db"));
        }

        [Fact]
        public void GetSecurityDescriptorOfAPathWithNoShareIsAnError()
        {
            // A path with a server but no share segment produces an error string that names the
            // server.
            Assert.StartsWith("ERROR : tmp : ", new ShareSecurityDescriptor().GetSecurityDescriptor("\\\\tmp"));
        }
    }
}
