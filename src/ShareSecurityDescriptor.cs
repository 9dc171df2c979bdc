/*
 * Reads the security descriptor of a network share and returns it as SDDL text.
 * GetSecurityDescriptor splits a path into server and share names, asks NetShareGetInfo for level
 * 502 data, converts the descriptor that data points to, and frees the share buffer in finally
 * once it has been obtained. Failures come back inside the returned text instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;

namespace TordaTor
{
    class ShareSecurityDescriptor
    {
        /// <summary>
        /// Returns true on success and hands back a string that it allocated itself; SetLastError
        /// lets the Win32 error code be read after a failure.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(
        IntPtr SecurityDescriptor,
        UInt32 RequestedStringSDRevision,
        SECURITY_INFORMATION SecurityInformation,
        out IntPtr StringSecurityDescriptor,
        out Int32 StringSecurityDescriptorLen
        );

        /// <summary>
        /// The SDDL format revision that the conversion call requires.
        /// </summary>
        internal const UInt32 SDDL_REVISION_1 = 1;


        /// <summary>
        /// Marked Flags so that several parts can be requested at once with bitwise OR, as the
        /// conversion call does.
        /// </summary>
        [Flags]
        public enum SECURITY_INFORMATION : UInt32
        {
            OWNER_SECURITY_INFORMATION = 0x00000001,
            GROUP_SECURITY_INFORMATION = 0x00000002,
            DACL_SECURITY_INFORMATION = 0x00000004,
            SACL_SECURITY_INFORMATION = 0x00000008,
            LABEL_SECURITY_INFORMATION = 0x00000010,
            UNPROTECTED_SACL_SECURITY_INFORMATION = 0x10000000,
            UNPROTECTED_DACL_SECURITY_INFORMATION = 0x20000000,
            PROTECTED_SACL_SECURITY_INFORMATION = 0x40000000,
            PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000,
        }


        [StructLayout(LayoutKind.Sequential)]
        struct SECURITY_DESCRIPTOR
        {
            public byte revision;
            public byte size;
            public short control;
            public IntPtr owner;
            public IntPtr group;
            public IntPtr sacl;
            public IntPtr dacl;
        }

        /// <summary>
        /// Fields follow the native level 502 order. PtrToStructure copies the strings out, but
        /// shi502_security_descriptor stays a pointer into native memory, so it must be converted
        /// before NetApiBufferFree runs.
        /// </summary>
        public struct SHARE_INFO_502
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_netname;
            public UInt32 shi502_type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_remark;
            public Int32 shi502_permissions;
            public Int32 shi502_max_uses;
            public Int32 shi502_current_uses;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_path;
            public IntPtr shi502_passwd;
            public Int32 shi502_reserved;
            public IntPtr shi502_security_descriptor;
        }


        /// <summary>
        /// Returns 0 on success and a Win32 error code otherwise, as the check after the call
        /// relies on.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "NetShareGetInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetShareGetInfo([MarshalAs(UnmanagedType.LPWStr)] string serverName, [MarshalAs(UnmanagedType.LPWStr)] string netName, int level, out IntPtr bufPtr);

        [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// For "\\srv\data\sub", trimming gives "srv\data\sub" and splitting gives server "srv" and
        /// share "data"; later segments are ignored. A path with no share segment fails on the
        /// index lookup and yields the ERROR text.
        /// </summary>
        internal string GetSecurityDescriptor(string rootFolderPath)
        {
            string str = "";
            IntPtr bufPtr = IntPtr.Zero;
            try
            {
                // trim leading '\'
                rootFolderPath = rootFolderPath.TrimStart('\\');

                // extract netBIOS name of the default share           
                string[] serverShareName = rootFolderPath.Split('\\');
                string servName = serverShareName[0];
                string shareName = serverShareName[1];

                // Call the API, the level parameter denotes the hierarchy of the structure (502)
                int nError = NetShareGetInfo(servName, shareName, 502, out bufPtr);

                // A failed lookup throws its own error, which the catch below reports.
                if (nError != 0)
                    throw new Win32Exception(nError);
                SHARE_INFO_502 shareInfo = (SHARE_INFO_502)Marshal.PtrToStructure(bufPtr, typeof(SHARE_INFO_502));
                SECURITY_DESCRIPTOR sdSecDesc = (SECURITY_DESCRIPTOR)Marshal.PtrToStructure(shareInfo.shi502_security_descriptor, typeof(SECURITY_DESCRIPTOR));

                // Owner, group, DACL, SACL and label parts are all requested. If the conversion
                // returns false, str keeps its initial value.
                IntPtr pStringSD = IntPtr.Zero;
                Int32 dwStringSecurityDescriptorLen = 0;

                if (ConvertSecurityDescriptorToStringSecurityDescriptor(shareInfo.shi502_security_descriptor,

                    SDDL_REVISION_1,
                    SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION | SECURITY_INFORMATION.GROUP_SECURITY_INFORMATION | SECURITY_INFORMATION.DACL_SECURITY_INFORMATION | SECURITY_INFORMATION.SACL_SECURITY_INFORMATION | SECURITY_INFORMATION.LABEL_SECURITY_INFORMATION,
                    out pStringSD,
                    out dwStringSecurityDescriptorLen
                ))
                {
                    // The converter allocates this string; it is read here as ANSI text and then
                    // released.
                    str = Marshal.PtrToStringAnsi(pStringSD);
                    Marshal.FreeHGlobal(pStringSD);
                }
            }
            catch (Exception ex)
            {

                // The text starts with "ERROR : ", which GetFileList looks for, and names the path,
                // so the result reads like "ERROR : srv\data : ...".
                str = "ERROR : " + rootFolderPath + " : " + ex.Message;
                // A null-reference message, as from a share that gives no descriptor, is reworded
                // for the report.
                str = str.Replace("Object reference not set to an instance of an object.", "The network path was not found");

            }
            finally
            {
                // Free the share buffer
                if (bufPtr != IntPtr.Zero)
                    NetApiBufferFree(bufPtr);
            }

            return (str);
        }

    }
}
