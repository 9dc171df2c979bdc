/*
 * Asks Windows for the owner, group and DACL of one path in a single GetNamedSecurityInfo call,
 * then turns that descriptor into SDDL text, resolves the owner SID to an account name and scans
 * the SDDL for an Everyone allow entry, all inside the constructor. The other instance methods
 * reuse the trimmed path: one reads the file's length, and the other reads the classification
 * alternate data stream that GetStreamName picks.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TordaTor
{
    /// <summary>
    /// Reads the NTFS security of one file or folder: its descriptor as SDDL text, its owner and
    /// whether the DACL grants Everyone. A descriptor that can't be read leaves every field blank.
    /// </summary>
    class FileFolderSecurityDetail
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetNamedSecurityInfo(string pObjectName, SE_OBJECT_TYPE ObjectType, SECURITY_INFORMATION SecurityInfo,
            out IntPtr pSidOwner, out IntPtr pSidGroup, out IntPtr pDacl, out IntPtr pSacl, out IntPtr pSecurityDescriptor);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupAccountSid(string lpSystemName, IntPtr Sid, StringBuilder lpName, ref uint cchName,
            StringBuilder lpReferencedDomainName, ref uint cchReferencedDomainName, out int peUse);

        /// <summary>
        /// SDDL text with O:, G: and D: parts; it stays empty when the read or the conversion
        /// fails.
        /// </summary>
        public string m_strSecurityDescriptor = "";
        public string m_strOwner = "";
        /// <summary>
        /// Set to 1 only for an allow entry whose last field is WD, for example (A;;0x120089;;;WD).
        /// A deny entry, or Everyone appearing only as owner, leaves it at 0.
        /// </summary>
        public int m_nEveryone = 0;

        /// <summary>
        /// The path with every trailing backslash removed, so \\tmp\share\f.txt\ becomes
        /// \\tmp\share\f.txt and the stream name can be appended straight after it.
        /// </summary>
        private string m_strPath;

        public FileFolderSecurityDetail(string strPath, bool bIsFolder)
        {
            // ScanPerm hands paths with a trailing '\'
            m_strPath = strPath.TrimEnd('\\');
            IntPtr pSidOwner, pSidGroup, pDacl, pSacl, pSecurityDescriptor;
            uint nError = GetNamedSecurityInfo(m_strPath, SE_OBJECT_TYPE.SE_FILE_OBJECT,
                SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION | SECURITY_INFORMATION.GROUP_SECURITY_INFORMATION | SECURITY_INFORMATION.DACL_SECURITY_INFORMATION,
                out pSidOwner, out pSidGroup, out pDacl, out pSacl, out pSecurityDescriptor);
            // Returning here skips the conversion, the owner lookup and the Everyone check, so all
            // three public fields keep their initial values.
            if (nError != 0)
                return;

            IntPtr pStringSD;
            int nStringSDLen;
            // The same three information flags as the read are used, so no SACL part appears. A
            // failed conversion leaves the text empty, and then the Everyone pattern cannot match
            // either.
            if (ShareSecurityDescriptor.ConvertSecurityDescriptorToStringSecurityDescriptor(pSecurityDescriptor, ShareSecurityDescriptor.SDDL_REVISION_1,
                ShareSecurityDescriptor.SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION | ShareSecurityDescriptor.SECURITY_INFORMATION.GROUP_SECURITY_INFORMATION | ShareSecurityDescriptor.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION,
                out pStringSD, out nStringSDLen))
            {
                m_strSecurityDescriptor = Marshal.PtrToStringAnsi(pStringSD);
                Marshal.FreeHGlobal(pStringSD);
            }

            // Each buffer holds 256 characters. A longer name or domain makes LookupAccountSid
            // return false, which leaves m_strOwner empty.
            uint cchName = 256, cchDomain = 256;
            int nUse;
            StringBuilder sbName = new StringBuilder((int)cchName);
            StringBuilder sbDomain = new StringBuilder((int)cchDomain);
            // A null system name looks the SID up on the local machine. The result is written as
            // DOMAIN\name, or as the bare name when the domain comes back empty.
            if (LookupAccountSid(null, pSidOwner, sbName, ref cchName, sbDomain, ref cchDomain, out nUse))
                m_strOwner = sbDomain.Length > 0 ? sbDomain + "\\" + sbName : sbName.ToString();
            // The descriptor is freed only after the lookup, because pSidOwner points inside it
            // and an earlier free would leave that pointer dangling.
            Marshal.FreeHGlobal(pSecurityDescriptor);

            // an access-allowed ACE whose trustee is Everyone
            if (Regex.IsMatch(m_strSecurityDescriptor, @"\(A;[^;]*;[^;]*;[^;]*;[^;]*;WD\)"))
                m_nEveryone = 1;
        }

        public long GetFileSize()
        {
            // FileInfo.Length throws for a folder or a path that doesn't exist, so only file
            // instances should call this.
            return new FileInfo(m_strPath).Length;
        }

        // the classification stream: lp_ddc's for 1, FSRM's otherwise
        internal static string GetStreamName(int nClassificationType)
        {
            string strStreamName = "FSRM{ef88c031-5950-4164-ab92-eec5f16005a5}";
            if (nClassificationType == 1)
                strStreamName = "lp_ddc";
            return strStreamName;
        }

        // file type and info types: the first two lines of the file's classification stream
        public string GetNTFSStreams(int nClassificationType)
        {
            try
            {
                // For a stream holding PII, SSN, 3 and 250 on four lines, Take(2) stops after the
                // second line and returns PII\nSSN.
                return string.Join("\n", File.ReadLines(m_strPath + ":" + GetStreamName(nClassificationType)).Take(2));
            }
            catch (Exception)
            {
                // A file or stream that doesn't exist ends up here, so the caller sees the same
                // empty string as for an empty stream.
                return "";
            }
        }
    }
}
