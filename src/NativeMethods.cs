/*
 * Declares managed layouts for Windows security and file-information structures, plus enums for
 * object kinds, generic access rights and security-information bits, so that they can be passed to
 * or read from native calls. The types hold no behaviour and share no state. Each one mirrors a
 * native layout field by field, so field order and field widths must stay as they are.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace TordaTor
{
    public struct ACL
    {
        public byte AclRevision;
        public byte Sbz1;
        public short AclSize;
        public short AceCount;
        public short Sbz2;
    }

    public enum SE_OBJECT_TYPE
    {
        SE_UNKNOWN_OBJECT_TYPE = 0,
        SE_FILE_OBJECT,
        SE_SERVICE,
        SE_PRINTER,
        SE_REGISTRY_KEY,
        SE_LMSHARE,
        SE_KERNEL_OBJECT,
        SE_WINDOW_OBJECT,
        SE_DS_OBJECT,
        SE_DS_OBJECT_ALL,
        SE_PROVIDER_DEFINED_OBJECT,
        SE_WMIGUID_OBJECT,
        SE_REGISTRY_WOW64_32KEY
    }

    /// <summary>
    /// ShareSecurityDescriptor declares its own nested struct of the same shape, and inside that
    /// class the nested one is used instead of this one.
    /// </summary>
    internal struct SECURITY_DESCRIPTOR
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
    /// With every field four bytes wide, Pack = 1 adds no padding, so the size is 4 + 3 × 8 + 6 × 4
    /// = 52 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BY_HANDLE_FILE_INFORMATION
    {
        public uint FileAttributes;
        public FILETIME CreationTime;
        public FILETIME LastAccessTime;
        public FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FILETIME
    {
        /// <summary>
        /// The two halves form one 64-bit value as (DateTimeHigh &lt;&lt; 32) | DateTimeLow.
        /// </summary>
        public uint DateTimeLow;
        public uint DateTimeHigh;
    }

    public struct GENERIC_MAPPING
    {
        public uint GenericRead;
        public uint GenericWrite;
        public uint GenericExecute;
        public uint GenericAll;
    }

    /// <summary>
    /// Each value is a single high bit, so rights can be combined with bitwise OR.
    /// </summary>
    public enum AccessMask : uint
    {
        GENERIC_READ = 0x80000000,
        GENERIC_WRITE = 0x40000000,
        GENERIC_EXECUTE = 0x20000000,
        GENERIC_ALL = 0x10000000
    }


    public struct PINHERITED_FROM
    {
        public int GenerationGap;
        public IntPtr AncestorName;
    }

    /// <summary>
    /// ShareSecurityDescriptor shadows this enum with a nested flags enum that has the same low
    /// four values and more besides.
    /// </summary>
    public enum SECURITY_INFORMATION
    {
        OWNER_SECURITY_INFORMATION = 0x00000001,
        GROUP_SECURITY_INFORMATION = 0x00000002,
        DACL_SECURITY_INFORMATION = 0x00000004,
        SACL_SECURITY_INFORMATION = 0x00000008
    }
}
