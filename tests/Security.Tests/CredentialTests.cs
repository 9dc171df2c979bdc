/*
 * Checks that each credential decoder reads its own stored form back to a known account name: the
 * hex form given on the command line and the character form kept in the hosts database.
 */
using TordaTor;
using Xunit;

namespace Security.Tests
{
    public class CredentialTests
    {
        [Fact]
        public void DecryptStringReadsTheCommandLineHexForm()
        {
            Assert.Equal("scanner", ScanPerm.DecryptString("A5D4646494B4B5"));
            Assert.Equal("WORKGROUP\\scanner", ScanPerm.DecryptString("A5D4646494B4B54787D776A7F636A776F7"));
        }

        [Fact]
        public void DecryptStringFSAReadsTheStoredCharacterForm()
        {
            Assert.Equal("scanner", ScanPerm.DecryptStringFSA("ZMFFIK["));
        }
    }
}
