/*
 * Declares the Win32 and NT calls, constants and struct layouts the modules use to reach Windows:
 * volume handles and the USN journal, processes, drivers and the system handle table, Authenticode
 * and catalog checks, Xpress-Huffman decompression, private registry hives and the DNS resolver
 * cache. It runs no logic of its own; callers own every handle and buffer they pass and free what
 * the native side allocates.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BelveVan.Core.Native;

/// <summary>
/// Win32 and NT declarations shared by the modules. Structs follow the native layout; strings
/// are UTF-16.
/// </summary>
internal static class NativeMethods
{
    // ----------------------------------------------------------------- files and volumes

    internal const uint FILE_SHARE_READ = 0x1;
    internal const uint FILE_SHARE_WRITE = 0x2;
    internal const uint OPEN_EXISTING = 3;
    /// <summary>
    /// The output starts with the 8-byte file reference number to resume from, then USN_RECORD
    /// entries; feeding that number back into MFT_ENUM_DATA_V0.StartFileReferenceNumber walks the
    /// MFT until the call fails with ERROR_HANDLE_EOF.
    /// </summary>
    internal const uint FSCTL_ENUM_USN_DATA = 0x000900B3;
    internal const uint FSCTL_QUERY_USN_JOURNAL = 0x000900F4;
    /// <summary>
    /// The output starts with the 8-byte USN to read from next, then records; a StartUsn older than
    /// the oldest kept record fails with ERROR_JOURNAL_ENTRY_DELETED.
    /// </summary>
    internal const uint FSCTL_READ_USN_JOURNAL = 0x000900BB;
    internal const int ERROR_HANDLE_EOF = 38;
    internal const int ERROR_JOURNAL_NOT_ACTIVE = 1179;
    internal const int ERROR_JOURNAL_ENTRY_DELETED = 1181;

    /// <summary>
    /// Failure gives an invalid handle, not an exception, so callers test IsInvalid and then read
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr securityAttributes,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr inBuffer, int inSize,
        IntPtr outBuffer, int outSize, out int returned, IntPtr overlapped);

    /// <summary>
    /// Opens a file by its NTFS file id through any open handle on the same volume; the descriptor
    /// needs dwSize = 24 and Type = 0 for FileId to be used.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern SafeFileHandle OpenFileById(SafeFileHandle volume, ref FILE_ID_DESCRIPTOR id, uint access,
        uint share, IntPtr securityAttributes, uint flags);

    /// <summary>
    /// Returns the length without the terminator on success, 0 on failure, or the needed size
    /// including the terminator when buffer is too small; flags 0 gives a \\?\C:\ style path.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder buffer, int length, uint flags);

    /// <summary>The NT device path behind a DOS device name such as "C:".</summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

    [StructLayout(LayoutKind.Sequential)]
    internal struct MFT_ENUM_DATA_V0
    {
        public ulong StartFileReferenceNumber;
        public long LowUsn;
        public long HighUsn;
    }

    /// <summary>FileId shares a 16-byte union with ObjectId and ExtendedFileId, hence 24 bytes.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct FILE_ID_DESCRIPTOR
    {
        [FieldOffset(0)] public int dwSize;
        [FieldOffset(4)] public int Type;
        [FieldOffset(8)] public long FileId;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct USN_JOURNAL_DATA_V0
    {
        /// <summary>
        /// A different value on a later query means the journal was recreated, so USNs saved from
        /// the old one no longer apply.
        /// </summary>
        public ulong UsnJournalID;
        public long FirstUsn;
        public long NextUsn;
        public long LowestValidUsn;
        public long MaxUsn;
        public ulong MaximumSize;
        public ulong AllocationDelta;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct READ_USN_JOURNAL_DATA_V0
    {
        public long StartUsn;
        public uint ReasonMask;
        public uint ReturnOnlyOnClose;
        public ulong Timeout;
        /// <summary>
        /// 0 makes the read return at once instead of waiting for new records.
        /// </summary>
        public ulong BytesToWaitFor;
        public ulong UsnJournalID;
    }

    // ----------------------------------------------------------------- processes and drivers

    internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    internal const int SystemExtendedHandleInformation = 64;
    /// <summary>
    /// Returned while the buffer is too small; the handle table can grow between calls, so the call
    /// is repeated with a larger buffer.
    /// </summary>
    internal const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;

    /// <summary>
    /// Limited query access is enough for QueryFullProcessImageName and GetProcessTimes and is
    /// granted for more processes than full query rights.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    /// <summary>
    /// size goes in as the buffer's capacity in characters and comes back as the characters
    /// written, without the terminator.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder buffer, ref int size);

    /// <summary>
    /// All four are FILETIME values in 100-nanosecond units: creation and exit count from 1601 UTC,
    /// while kernel and user are durations.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    /// <summary>
    /// Fails with INVALID_HANDLE_VALUE (-1), not zero; the snapshot has to be closed with
    /// CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr CreateToolhelp32Snapshot(uint flags, int pid);

    /// <summary>
    /// entry.dwSize must hold Marshal.SizeOf&lt;MODULEENTRY32W&gt;() before the first call.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool Module32FirstW(IntPtr snapshot, ref MODULEENTRY32W entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool Module32NextW(IntPtr snapshot, ref MODULEENTRY32W entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Sizes are in bytes: a call with null and 0 gives needed, and needed / IntPtr.Size is the
    /// driver count, which can change before the next call.
    /// </summary>
    [DllImport("psapi.dll", SetLastError = true)]
    internal static extern bool EnumDeviceDrivers(IntPtr[]? imageBases, int size, out int needed);

    [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int GetDeviceDriverFileNameW(IntPtr imageBase, StringBuilder buffer, int size);

    /// <summary>Returns an NTSTATUS (0 = success).</summary>
    [DllImport("ntdll.dll")]
    internal static extern uint NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int returnLength);

    /// <summary>
    /// CharSet.Unicode makes the two strings inline arrays of 256 and 260 UTF-16 characters, so the
    /// struct is 1080 bytes on 64-bit and 1064 on 32-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MODULEENTRY32W
    {
        public uint dwSize;
        public uint th32ModuleID;
        public uint th32ProcessID;
        public uint GlblcntUsage;
        public uint ProccntUsage;
        public IntPtr modBaseAddr;
        public uint modBaseSize;
        public IntPtr hModule;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szModule;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX
    {
        public IntPtr Object;
        public UIntPtr UniqueProcessId;
        public UIntPtr HandleValue;
        public uint GrantedAccess;
        public ushort CreatorBackTraceIndex;
        public ushort ObjectTypeIndex;
        public uint HandleAttributes;
        public uint Reserved;
    }

    // ----------------------------------------------------------------- signatures (wintrust)

    internal const uint WTD_UI_NONE = 2;
    /// <summary>
    /// With no revocation check and cache-only URL retrieval, verification stays off the network.
    /// </summary>
    internal const uint WTD_REVOKE_NONE = 0;
    internal const uint WTD_CHOICE_FILE = 1;
    internal const uint WTD_CHOICE_CATALOG = 2;
    internal const uint WTD_STATEACTION_VERIFY = 1;
    /// <summary>
    /// A VERIFY call leaves state in hWVTStateData that a CLOSE call with the same WINTRUST_DATA
    /// releases.
    /// </summary>
    internal const uint WTD_STATEACTION_CLOSE = 2;
    internal const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

    internal static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    internal static readonly Guid DRIVER_ACTION_VERIFY = new("F750E6C3-38EE-11D1-85E5-00C04FC295EE");

    /// <summary>
    /// Returns 0 when the subject is trusted and an HRESULT such as TRUST_E_NOSIGNATURE otherwise,
    /// not through the last error.
    /// </summary>
    [DllImport("wintrust.dll")]
    internal static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr subsystem, string hashAlgorithm,
        IntPtr strongHashPolicy, uint flags);

    /// <summary>
    /// Called twice: with hash null to get hashSize in bytes, then with a buffer of that size.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    internal static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr catAdmin, SafeFileHandle file, ref uint hashSize,
        byte[]? hash, uint flags);

    /// <summary>
    /// Zero means no installed catalog holds the hash; a returned context is released with
    /// CryptCATAdminReleaseCatalogContext.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    internal static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr catAdmin, byte[] hash, uint hashSize, uint flags,
        IntPtr prevCatInfo);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CryptCATCatalogInfoFromContext(IntPtr catInfo, ref CATALOG_INFO info, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    internal static extern bool CryptCATAdminReleaseCatalogContext(IntPtr catAdmin, IntPtr catInfo, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    internal static extern bool CryptCATAdminReleaseContext(IntPtr catAdmin, uint flags);

    /// <summary>
    /// WINTRUST_DATA.pInfo is an IntPtr, so this struct is copied out with Marshal.StructureToPtr,
    /// which also allocates the path string; that memory must stay valid until the CLOSE call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// dwUnionChoice says whether pInfo points to a WINTRUST_FILE_INFO (WTD_CHOICE_FILE) or a
    /// WINTRUST_CATALOG_INFO (WTD_CHOICE_CATALOG).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pInfo;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public string pcwszCatalogFilePath;
        /// <summary>
        /// The file hash written as a hex string, the name a catalog gives its members.
        /// </summary>
        public string pcwszMemberTag;
        public string pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    // ----------------------------------------------------------------- compression (Prefetch)

    internal const ushort COMPRESSION_FORMAT_XPRESS_HUFF = 4;

    /// <summary>Returns an NTSTATUS (0 = success).</summary>
    [DllImport("ntdll.dll")]
    internal static extern uint RtlGetCompressionWorkSpaceSize(ushort format, out uint bufferWorkSpaceSize,
        out uint fragmentWorkSpaceSize);

    /// <summary>Returns an NTSTATUS (0 = success).</summary>
    [DllImport("ntdll.dll")]
    internal static extern uint RtlDecompressBufferEx(ushort format, byte[] uncompressed, int uncompressedSize,
        byte[] compressed, int compressedSize, out int finalUncompressedSize, byte[] workSpace);

    // ----------------------------------------------------------------- registry hives

    internal const int KEY_READ = 0x20019;

    /// <summary>Loads a hive file as a private key; returns a Win32 error code (0 = success).</summary>
    [DllImport("advapi32.dll", EntryPoint = "RegLoadAppKeyW", CharSet = CharSet.Unicode)]
    internal static extern int RegLoadAppKey(string file, out SafeRegistryHandle key, int samDesired, int options, int reserved);

    /// <summary>Returns a Win32 error code (0 = success); lastWriteTime is a FILETIME.</summary>
    [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
    internal static extern int RegQueryInfoKey(SafeRegistryHandle key, IntPtr cls, IntPtr clsLen, IntPtr reserved,
        IntPtr subKeys, IntPtr maxSubKeyLen, IntPtr maxClassLen, IntPtr values, IntPtr maxValueNameLen,
        IntPtr maxValueLen, IntPtr securityDescriptor, out long lastWriteTime);

    // ----------------------------------------------------------------- DNS client cache

    internal const int DnsFreeFlat = 0;

    /// <summary>Undocumented: the resolver cache as a linked list of <see cref="DNS_CACHE_ENTRY"/>.</summary>
    [DllImport("dnsapi.dll")]
    internal static extern bool DnsGetCacheDataTable(out IntPtr firstEntry);

    [DllImport("dnsapi.dll")]
    internal static extern void DnsFree(IntPtr data, int freeType);

    /// <summary>
    /// Walked with Marshal.PtrToStructure from the first entry along pNext until it is zero;
    /// pszName is read with Marshal.PtrToStringUni.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DNS_CACHE_ENTRY
    {
        public IntPtr pNext;
        public IntPtr pszName; // LPWSTR
        /// <summary>
        /// The DNS record type, such as 1 for A or 28 for AAAA.
        /// </summary>
        public ushort wType;
        public ushort wDataLength;
        public uint dwFlags;
    }
}
