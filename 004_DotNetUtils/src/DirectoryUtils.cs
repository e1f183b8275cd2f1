/*
 * Windows-oriented directory and path helpers in one static class. Native calls go through
 * CreateFile and ntdll: a directory is opened with backup semantics, the same handle serves a
 * file-ID query and a volume query, and the results land in DirectoryExtraInfo, which serializes
 * to JSON. IsDirectoryWritable probes with a temporary file and then puts the directory's write
 * time back through SetDirectoryLastWriteUtc. The rest is managed code: special-folder paths, temp
 * directories, a stack-driven directory walk with regex filters, slash normalization, and
 * free-name generation that shares the numberPattern suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using DotNetUtils;
using Newtonsoft.Json;
using RestSharp.Extensions;

namespace DotNetUtils
{
    public static class DirectoryUtils
    {

        /// <summary>
        /// Directory identity as read by GetDirectoryExtraInfo: file ID, volume serial number and
        /// creation time in Unix milliseconds. A field stays 0 when its query fails.
        /// </summary>
        public class DirectoryExtraInfo
        {
            [JsonIgnore]
            public ulong INode;
            [JsonIgnore]
            public ulong DeviceId;
            [JsonIgnore]
            public long DirCreateTimeUtcMs;

            /// <summary>
            /// JSON sees only these three private getters, because the public fields are ignored
            /// and Json.NET includes private members that carry JsonProperty. Each number is
            /// written as a decimal string, so a ulong above 2^53 keeps every digit in parsers that
            /// hold numbers as doubles.
            /// </summary>
            [JsonProperty(PropertyName = "ino")]
            private string ino { get { return INode.ToString(); } }
            [JsonProperty(PropertyName = "dev")]
            private string dev { get { return DeviceId.ToString(); } }
            [JsonProperty(PropertyName = "ctimeMs")]
            private string ctimeMs { get { return DirCreateTimeUtcMs.ToString(); } }
        }

        /// <summary>
        /// Win32 flag without which CreateFile won't return a handle to a directory.
        /// </summary>
        const Int32 FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        const Int32 OPEN_EXISTING = 3;
        /// <summary>
        /// Win32 flag that opens a reparse point, such as a junction, itself instead of following
        /// it to its target.
        /// </summary>
        const int FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;

        /// <summary>
        /// FileShare and FileMode are passed straight through as the Win32 share mode and creation
        /// disposition, whose numeric values they match; FileMode.Open has the value of
        /// OPEN_EXISTING. A failed open returns an invalid handle rather than throwing, so callers
        /// check IsInvalid.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string fileName, EFileAccess dwDesiredAccess, System.IO.FileShare dwShareMode, IntPtr securityAttrs_MustBeZero, System.IO.FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile_MustBeZero);

        /// <summary>
        /// Only the last-write time is marshalled by reference; callers pass IntPtr.Zero for
        /// creation and access time, which Win32 leaves unchanged.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool SetFileTime(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, IntPtr lpCreationTimeUnused, IntPtr lpLastAccessTimeUnused, ref long lpLastWriteTime);

        /// <summary>
        /// Access mask for CreateFile. Names that share a value are the same bit read differently
        /// for files, directories and pipes, so a flags ToString may show either name.
        /// </summary>
        [Flags]
        private enum EFileAccess : uint
        {
            // Standard Section

            AccessSystemSecurity = 0x1000000,   // AccessSystemAcl access type
            MaximumAllowed = 0x2000000,     // MaximumAllowed access type

            Delete = 0x10000,
            ReadControl = 0x20000,
            WriteDAC = 0x40000,
            WriteOwner = 0x80000,
            Synchronize = 0x100000,

            StandardRightsRequired = 0xF0000,
            StandardRightsRead = ReadControl,
            StandardRightsWrite = ReadControl,
            StandardRightsExecute = ReadControl,
            StandardRightsAll = 0x1F0000,
            SpecificRightsAll = 0xFFFF,

            FILE_READ_DATA = (0x0001),      // file & pipe
            FILE_LIST_DIRECTORY = (0x0001),     // directory

            FILE_WRITE_DATA = (0x0002),     // file & pipe
            FILE_ADD_FILE = (0x0002),       // directory

            FILE_APPEND_DATA = (0x0004),    // file
            FILE_ADD_SUBDIRECTORY = (0x0004),   // directory
            FILE_CREATE_PIPE_INSTANCE = (0x0004),   // named pipe


            FILE_READ_EA = (0x0008),        // file & directory

            FILE_WRITE_EA = (0x0010),       // file & directory

            FILE_EXECUTE = (0x0020),        // file
            FILE_TRAVERSE = (0x0020),       // directory

            FILE_DELETE_CHILD = (0x0040),       // directory

            FILE_READ_ATTRIBUTES = (0x0080),    // all

            FILE_WRITE_ATTRIBUTES = (0x0100),   // all

            // Generic Section

            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,

            SPECIFIC_RIGHTS_ALL = 0x0000FFFF,
            FILE_ALL_ACCESS =
          StandardRightsRequired |
          Synchronize |
          0x1FF,

            FILE_GENERIC_READ =
StandardRightsRead |
FILE_READ_DATA |
FILE_READ_ATTRIBUTES |
FILE_READ_EA |
Synchronize,

            FILE_GENERIC_WRITE =
StandardRightsWrite |
FILE_WRITE_DATA |
FILE_WRITE_ATTRIBUTES |
FILE_WRITE_EA |
FILE_APPEND_DATA |
Synchronize,

            FILE_GENERIC_EXECUTE =
StandardRightsExecute |
FILE_READ_ATTRIBUTES |
FILE_EXECUTE |
Synchronize
        }

        [Flags]
        public enum EFileShare : uint
        {
            /// <summary>
            /// Prevents other processes from opening a file or device if they request delete, read, or write access.
            /// </summary>
            None = 0x00000000,
            /// <summary>
            /// Enables subsequent open operations on a file or device to request read access.
            /// Otherwise, other processes cannot open the file or device if they request read access.
            /// If this flag is not specified, but the file or device has been opened for read access, the function fails.
            /// </summary>
            Read = 0x00000001,
            /// <summary>
            /// Enables subsequent open operations on a file or device to request write access.
            /// Otherwise, other processes cannot open the file or device if they request write access.
            /// If this flag is not specified, but the file or device has been opened for write access or has a file mapping with write access, the function fails.
            /// </summary>
            Write = 0x00000002,
            /// <summary>
            /// Enables subsequent open operations on a file or device to request delete access.
            /// Otherwise, other processes cannot open the file or device if they request delete access.
            /// If this flag is not specified, but the file or device has been opened for delete access, the function fails.
            /// </summary>
            Delete = 0x00000004
        }
        /// <summary>
        /// Appends the backslash in place inside the StringBuilder's buffer; the returned pointer
        /// is ignored by the caller.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr PathAddBackslash([MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszPath);

        /// <summary>
        /// PathAddBackslash adds a backslash only when one is missing. The buffer is given room for
        /// the backslash and terminator, because the call has no explicit length.
        /// </summary>
        public static string AddBackslashToPath(string path)
        {
            // Example: "C:\a" grows to "C:\a\", needing one extra char plus the terminator;
            // "C:\a\" comes back unchanged.
            StringBuilder s = new StringBuilder(path, path.Length + 2);
            PathAddBackslash(s);
            return s.ToString();
        }

        /// <summary>
        /// Deletes the folder with everything under it; a missing folder is left as it is.
        /// </summary>
        public static void DeleteDirectoryRecursive(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        /// <summary>
        /// Per-user local, non-roaming application data folder.
        /// </summary>
        public static string CurrentUserLocalApplicationPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); ;
        }

        /// <summary>
        /// Per-user roaming application data folder.
        /// </summary>
        public static string CurrentUserFolderPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Opens the directory for read and write with backup semantics and overwrites only its
        /// last-write time. Returns false and logs the Win32 error when SetFileTime fails.
        /// </summary>
        public static bool SetDirectoryLastWriteUtc(string dirPath, DateTime lastWriteDate)
        {
            using (var handle = CreateFile(dirPath, EFileAccess.GenericRead | EFileAccess.GenericWrite, System.IO.FileShare.ReadWrite, IntPtr.Zero, System.IO.FileMode.Open, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                // ToFileTime yields a FILETIME tick count in UTC; a Utc-kind value, such as the
                // one IsDirectoryWritable reads, is used as is, while a Local or Unspecified value
                // is first converted from local time.
                long ft = lastWriteDate.ToFileTime();
                if (!SetFileTime(handle, IntPtr.Zero, IntPtr.Zero, ref ft))
                {
                    LogHelper.Warn($"Error reverting directory file time {dirPath}, errCode={Marshal.GetLastWin32Error()}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Probes write access by creating and deleting a randomly named file in dirPath. Returns
        /// (true, null) on success, or (false, message) with the logged exception text when reading
        /// the time or creating the file throws.
        /// </summary>
        public static MultiParamResult IsDirectoryWritable(string dirPath)
        {
            try
            {
                // Read before the probe, because adding and removing an entry changes the
                // directory's last-write time, which is put back afterwards.
                DateTime lastWriteTime = Directory.GetLastWriteTimeUtc(dirPath);
                // FileOptions.DeleteOnClose removes the file as soon as the empty using block
                // disposes the stream.
                using (File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }

                // A failed restore doesn't change the answer, since the directory was writable; it
                // is only logged as a warning. A false return from SetDirectoryLastWriteUtc is not
                // seen here at all; only exceptions reach this catch.
                try
                {
                    SetDirectoryLastWriteUtc(dirPath, lastWriteTime);
                }
                catch (Exception e)
                {
                    e.LogExceptionWarn($"IsDirectoryWritable - can't reset the modified date. {dirPath} errCode={Marshal.GetLastWin32Error()}");
                }
                return MultiParamResult.Create(true, null);
            }
            catch (Exception ex)
            {
                var msg = ex.LogExceptionError("IsDirectoryWritable");
                return MultiParamResult.Create(false, msg);
            }
        }

        /// <summary>
        /// Each call creates a new directory named by a fresh GUID under the user's temp path and
        /// returns its path.
        /// </summary>
        public static string GetAndCreateUniqueTempDir()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }

        /// <summary>
        /// The directory is created, but the returned path inside it is only a name; no file is
        /// created.
        /// </summary>
        public static string GetAndCreateUniqueTempDirAndFile()
        {
            return Path.Combine(GetAndCreateUniqueTempDir(), Guid.NewGuid().ToString());
        }


        /// <summary>
        /// Returns an NTSTATUS in an IntPtr, tested with IsNTError; the result is written into the
        /// caller's unmanaged buffer of the given length.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        static extern IntPtr NtQueryInformationFile(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle,
           ref IO_STATUS_BLOCK IoStatusBlock,
           IntPtr pInfoBlock,
           uint length, FILE_INFORMATION_CLASS fileInformation);
        /// <summary>
        /// Same calling pattern as NtQueryInformationFile, for volume-level information classes.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        static extern IntPtr NtQueryVolumeInformationFile(Microsoft.Win32.SafeHandles.SafeFileHandle FileHandle, 
            ref IO_STATUS_BLOCK IoStatusBlock, 
            IntPtr pInfoBlock, 
            uint length,
            FS_VOLUME_INFO_CLASS volumeInformation);

        /// <summary>
        /// Values must match the native information-class numbers: after FileDirectoryInformation =
        /// 1 each member counts up by one, and FileHardLinkInformation is pinned to 46 because the
        /// members between are not listed.
        /// </summary>
        internal enum FILE_INFORMATION_CLASS
        {
            FileDirectoryInformation = 1,
            FileFullDirectoryInformation,
            FileBothDirectoryInformation,
            FileBasicInformation,
            FileStandardInformation,
            FileInternalInformation,
            FileEaInformation,
            FileAccessInformation,
            FileNameInformation,
            FileRenameInformation,
            FileLinkInformation,
            FileNamesInformation,
            FileDispositionInformation,
            FilePositionInformation,
            FileFullEaInformation,
            FileModeInformation,
            FileAlignmentInformation,
            FileAllInformation,
            FileAllocationInformation,
            FileEndOfFileInformation,
            FileAlternateNameInformation,
            FileStreamInformation,
            FilePipeInformation,
            FilePipeLocalInformation,
            FilePipeRemoteInformation,
            FileMailslotQueryInformation,
            FileMailslotSetInformation,
            FileCompressionInformation,
            FileObjectIdInformation,
            FileCompletionInformation,
            FileMoveClusterInformation,
            FileQuotaInformation,
            FileReparsePointInformation,
            FileNetworkOpenInformation,
            FileAttributeTagInformation,
            FileTrackingInformation,
            FileIdBothDirectoryInformation,
            FileIdFullDirectoryInformation,
            FileValidDataLengthInformation,
            FileShortNameInformation,
            FileHardLinkInformation = 46,
        }

        /// <summary>
        /// Numbered from 1 in the native order; only FileFsVolumeInformation is used in this class.
        /// </summary>
        internal enum FS_VOLUME_INFO_CLASS
        {
            FileFsVolumeInformation = 1,
            FileFsLabelInformation,
            FileFsSizeInformation,
            FileFsDeviceInformation,
            FileFsAttributeInformation,
            FileFsControlInformation,
            FileFsFullSizeInformation,
            FileFsObjectIdInformation,
            FileFsDriverPathInformation,
            FileFsVolumeFlagsInformation,
            FileFsSectorSizeInformation,
            FileFsDataCopyInformation,
            FileFsMetadataSizeInformation,
            FileFsMaximumInformation,
            FileFsFullSizeInformationEx,
        }

        internal struct IO_STATUS_BLOCK
        {
            internal uint status;
            internal ulong information;
        }
        /// <summary>
        /// Overlays a 64-bit value with its low and high 32-bit halves, matching the native union
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        internal struct LARGE_INTEGER
        {
            [FieldOffset(0)]
            public Int64 QuadPart;
            [FieldOffset(0)]
            public UInt32 LowPart;
            [FieldOffset(4)]
            public Int32 HighPart;
        }
        /// <summary>
        /// IndexNumber is the per-file ID kept by the file system; this class uses it as the inode
        /// number.
        /// </summary>
        internal struct FILE_INTERNAL_INFORMATION
        {
            internal LARGE_INTEGER IndexNumber;
        }

        /// <summary>
        /// Only the fixed leading fields plus the first label character fit in a buffer sized from
        /// this struct.
        /// </summary>
        internal struct FILE_FS_VOLUME_INFORMATION
        {
            internal long VolumeCreationTime;
            internal UInt32 VolumeSerialNumber;
            internal UInt32 VolumeLabelLength;
            internal UInt16 SupportsObjects;
            internal UInt16 VolumeLabel;
        }
        /// <summary>
        /// Queries the file ID over an already open handle into dirInfo.INode. Returns true only
        /// when the native status is not an error; on failure or exception it logs and returns
        /// false with a fresh, zeroed dirInfo.
        /// </summary>
        private static bool GetDirectoryInode(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, string dir, out DirectoryExtraInfo dirInfo)
        {
            dirInfo = new DirectoryExtraInfo();

            FILE_INTERNAL_INFORMATION fii = new FILE_INTERNAL_INFORMATION();
            // The following structure will be filled with the result (allocated in unmanaged memory).
            IntPtr ptrStruct = IntPtr.Zero;
            try
            {

                // Allocate that structure in memory --> ptrStruct.
                IO_STATUS_BLOCK ioStatusBlock = new IO_STATUS_BLOCK();
                // Unmanaged buffer sized from the managed struct; the finally block frees it on
                // every path, including the early return.
                ptrStruct = Marshal.AllocHGlobal(Marshal.SizeOf(fii));
                // The query fills ptrStruct, which is copied back into a managed struct only when
                // the status isn't error-severity.
                if (!IsNTError(NtQueryInformationFile(hFile, ref ioStatusBlock, ptrStruct, (uint)Marshal.SizeOf(fii), FILE_INFORMATION_CLASS.FileInternalInformation)))
                {
                    fii = (FILE_INTERNAL_INFORMATION)Marshal.PtrToStructure(ptrStruct, typeof(FILE_INTERNAL_INFORMATION));
                    // The signed 64-bit ID is reinterpreted as ulong, so no bits are lost.
                    dirInfo.INode = (ulong)fii.IndexNumber.QuadPart;
                    return true;
                }
                else
                {
                    LogHelper.Error("NtQueryInformationFile file/dir " + dir + ", " + Utils.GetWin32ErrorAsString(Marshal.GetLastWin32Error()));
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("Exception NtQueryInformationFile file/dir " + dir + ", " + Utils.GetWin32ErrorAsString(Marshal.GetLastWin32Error()));

            }
            finally
            {
                if (ptrStruct != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrStruct);
                }
            }
            return false;
        }

        /// <summary>
        /// Opens dir for attribute reads only, sharing read, write and delete so other handles
        /// aren't blocked, and hands the handle to the private overload. Reparse points are opened
        /// themselves, so a junction yields its own ID, not its target's.
        /// </summary>
        public static bool GetDirectoryInode(string dir, out DirectoryExtraInfo dirInfo)
        {
            dirInfo = new DirectoryExtraInfo();
            try
            {

                // Get the dir file handler
                using (Microsoft.Win32.SafeHandles.SafeFileHandle hFile =
                    CreateFile(dir, EFileAccess.FILE_READ_ATTRIBUTES,
                        FileShare.Read | FileShare.Write | FileShare.Delete, IntPtr.Zero, System.IO.FileMode.Open,
                        FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
                {
                    // CreateFile reports failure through an invalid handle, not an exception, so
                    // the Win32 error is logged here.
                    if (hFile.IsInvalid)
                    {
                        LogHelper.Error("GetDirectoryInode->Can't open file/dir " + dir + ", " + Utils.GetWin32ErrorAsString(Marshal.GetLastWin32Error()));
                        return false;
                    }

                    // The using block closes the handle after the query returns.
                    return GetDirectoryInode(hFile, dir, out dirInfo);
                }

            }
            catch (Exception e)
            {
                e.LogExceptionError("GetDirectoryInode fail for " + dir);
            }
            return false;
        }

        /// <summary>
        /// Fills file ID, volume serial and creation time, each step independently. Returns false
        /// only when the handle can't be opened, and then the creation time is not read; otherwise
        /// it returns true even if some queries failed or threw, leaving those fields at 0.
        /// </summary>
        public static bool GetDirectoryExtraInfo(string dir, out DirectoryExtraInfo dirInfo)
        {
            dirInfo = new DirectoryExtraInfo();
            FILE_FS_VOLUME_INFORMATION ffvi = new FILE_FS_VOLUME_INFORMATION();
            // The following structure will be filled with the result (allocated in unmanaged memory).
            IntPtr ptrStruct = IntPtr.Zero;
            try
            {

                // Get the dir file handler
                using (Microsoft.Win32.SafeHandles.SafeFileHandle hFile =
                    CreateFile(dir, EFileAccess.FILE_READ_ATTRIBUTES,
                        FileShare.Read | FileShare.Write | FileShare.Delete, IntPtr.Zero, System.IO.FileMode.Open,
                        FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
                {
                    if (hFile.IsInvalid)
                    {
                        LogHelper.Error("Can't open file/dir " + dir + ", " + Utils.GetWin32ErrorAsString(Marshal.GetLastWin32Error()));
                        return false;
                    }

                    DirectoryExtraInfo diri;
                    // The inode query reuses the open handle; its failure is logged inside and
                    // INode stays 0.
                    if (GetDirectoryInode(hFile, dir, out diri))
                    {
                        dirInfo.INode = diri.INode;
                    }


                    try
                    {
                        // Allocate that structure in memory --> ptrStruct.
                        IO_STATUS_BLOCK ioStatusBlock = new IO_STATUS_BLOCK();
                        // A warning-severity status, such as the buffer overflow that a label
                        // longer than one character may produce, passes IsNTError, so the fixed
                        // fields are still copied out.
                        ptrStruct = Marshal.AllocHGlobal(Marshal.SizeOf(ffvi));
                        if (!IsNTError(NtQueryVolumeInformationFile(hFile, ref ioStatusBlock, ptrStruct, (uint)Marshal.SizeOf(ffvi), FS_VOLUME_INFO_CLASS.FileFsVolumeInformation)))
                        {
                            ffvi = (FILE_FS_VOLUME_INFORMATION)Marshal.PtrToStructure(ptrStruct, typeof(FILE_FS_VOLUME_INFORMATION));
                            // The 32-bit volume serial number becomes DeviceId, widened to ulong.
                            dirInfo.DeviceId = ffvi.VolumeSerialNumber;
                        }
                        else
                        {
                            LogHelper.Error("NtQueryVolumeInformationFile file/dir " + dir + ", " + Utils.GetWin32ErrorAsString(Marshal.GetLastWin32Error()));
                        }
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionError("Exception NtQueryVolumeInformationFile file/dir " + dir + ", " + Utils.GetWin32ErrorAsString(Marshal.GetLastWin32Error()));

                    }
                    finally
                    {
                        if (ptrStruct != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(ptrStruct);
                        }
                    }

                }

            }
            catch (Exception e)
            {
                e.LogExceptionError("GetDirectoryInfo fail for " + dir);
            }

            // Read by path through the managed API, outside the handle's using block, so it runs
            // even when the native queries failed or threw.
            try
            {
                dirInfo.DirCreateTimeUtcMs = (long)DateUtils.UnixTimestampMilliseconds(GetDirectoryCreateTimeUtc(dir));

            }
            catch (Exception e)
            {
                e.LogExceptionError("GetDirectoryCreateTimeUtc fail for " + dir);
            }

            return true;



        }


        /// <summary>
        /// NTSTATUS keeps its severity in the top two bits; only severity 3, error, counts as
        /// failure, so success, informational and warning codes all pass.
        /// </summary>
        static bool IsNTError(IntPtr Status)
        {
            UInt32 ntStatus = (UInt32)Status;
            // Example: a status with both top bits set shifts down to 3 and returns true; a
            // warning, whose top bits are binary 10, shifts to 2 and returns false.
            return (ntStatus >> 30 == 0x03);
        }

        /// <summary>
        /// GetFiles pattern matching every file, including names without an extension.
        /// </summary>
        public static string WILDCARD = "*.*";

        /// <summary>
        /// Prefix test on backslash-terminated paths: with parent "C:\foo", "C:\foo\bar" matches
        /// but "C:\foobar" doesn't, because "C:\foobar\" lacks the "C:\foo\" prefix. A directory
        /// also counts as its own child. StartsWith here is case- and culture-sensitive, and the
        /// paths are not normalized.
        /// </summary>
        public static bool IsChildDirectory(string parent, string checkChildDir)
        {
            return AddBackslashToPath(checkChildDir).StartsWith(AddBackslashToPath(parent));
        }

        /// <summary>
        /// Returns everything before the last '/': "/a/b" gives "/a", "/a" gives an empty string,
        /// and a path without '/' throws because LastIndexOf returns -1.
        /// </summary>
        public static string GetParentFolderUnix(string path)
        {
            return path.Substring(0, path.LastIndexOf('/'));
        }

        #region GetLastModifiedFileInDir
        /// <summary>
        /// Sets dir's last-write time to that of its newest file not named exclude; false when no
        /// such file exists or the time can't be set.
        /// </summary>
        public static bool SetLastModifiedDirByLastModifiedFileExcept(string dir, string wildCard,string exclude)
        {
            FileInfo fi = GetLastModifiedFileExcept(dir, DirectoryUtils.WILDCARD, exclude);
            return fi != null && DirectoryUtils.SetDirectoryLastWriteUtc(dir,fi.LastWriteTimeUtc);
        }

        /// <summary>
        /// Looks only at files directly in dir. Returns null when nothing matches wildCard or every
        /// match is excluded; otherwise the file with the latest local LastWriteTime, ties going to
        /// the one GetFiles listed first, since OrderByDescending is stable.
        /// </summary>
        public static FileInfo GetLastModifiedFileExcept(string dir, string wildCard, string exclude)
        {
            var di = new DirectoryInfo(dir);
            FileInfo[] fileInfoList = di.GetFiles(wildCard);
            if(!fileInfoList.Any())
                return null;
            // A null or blank exclude disables the name filter; otherwise each bare file name is
            // compared to exclude with StringUtils.CmpNoCase.
            if(!StringUtils.IsNullOrWhiteSpace(exclude))
                return
                    fileInfoList.Where(f => !StringUtils.CmpNoCase(f.Name,exclude)).OrderByDescending(f=>f.LastWriteTime).
                        FirstOrDefault();
            return fileInfoList.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
        }

        /// <summary>
        /// Files directly in dir, newest first; an empty list rather than null when none match.
        /// </summary>
        public static IList<FileInfo> GetFilesByLastModifiedFile(string dir, string wildCard)
        {
            var di = new DirectoryInfo(dir);
            FileInfo[] fileInfoList = di.GetFiles(wildCard);
            if (!fileInfoList.Any())
                return new List<FileInfo>();

            return fileInfoList.OrderByDescending(f => f.LastWriteTime).ToList();
        }

        #endregion

        /// <summary>
        /// These return Environment's special-folder paths, or an empty string when the folder
        /// isn't defined on the system.
        /// </summary>
        public static string GetProgramFilesX86()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        }

        public static string GetProgramFiles()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        public static string GetCommonProgramFiles()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
        }

        /// <summary>
        /// Built from the user profile path plus "Downloads" rather than queried, so a relocated
        /// Downloads folder is not followed.
        /// </summary>
        public static string GetUserDownloadFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
        public static string GetUserDesktopFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        /// <summary>
        /// True only when dir2 lies strictly below dir1: it walks up dir2's parents and compares
        /// each full path, minus trailing separators, to dir1 with ordinal case-sensitive equality.
        /// Example: dir1 "C:\a", dir2 "C:\a\b\c" checks "C:\a\b", then "C:\a", and returns true;
        /// dir2 equal to dir1 returns false because the walk starts at its parent.
        /// </summary>
        public static bool IsFolderPartOfFolder(string dir1, string dir2)
        {
            DirectoryInfo parentDir = new DirectoryInfo(dir1);
            DirectoryInfo childOfParent = new DirectoryInfo(dir2);

            bool isChild = false;

            while (childOfParent.Parent != null)
            {
                // Trimming makes "C:\a\" and "C:\a" equal; relative inputs were already made
                // absolute by DirectoryInfo.
                if (childOfParent.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar) == parentDir.FullName.TrimEnd(Path.DirectorySeparatorChar))
                {
                    isChild = true;
                    break;
                }
                else childOfParent = childOfParent.Parent;
            }

            return isChild;
        }
        #region Listing Files In Directory
        /// <summary>
        /// Keeps the entries of files whose backslash-terminated folder contains the
        /// backslash-terminated dir, case-insensitively, so files in subfolders of dir match too.
        /// Null files gives an empty list, and an exception is logged instead of thrown.
        /// </summary>
        public static IList<String> GetFilesUnderDirectory(String dir, IList<String> files)
        {
            List<string> dirFiles = new List<string>();

            try
            {
                if (files == null)
                    return dirFiles;

                dir = AddBackslashToPath(dir);
                // Example: dir "C:\x" becomes "C:\x\"; file "C:\X\y\z.txt" has folder "C:\X\y\",
                // which contains it, so the file is kept.
                dirFiles.AddRange(from file in files where AddBackslashToPath(Path.GetDirectoryName(file)).IndexOf(dir, StringComparison.InvariantCultureIgnoreCase) > -1 select file);
            }
            catch (Exception e)
            {
                LogHelper.Error("Error in GetFilesUnderDirectory {0} {1}", dir, e.Message);
            }

            return dirFiles;
        }


        /// <summary>
        /// Walks root depth-first with an explicit stack instead of recursion; searchPattern
        /// selects which subdirectories are descended into. With filesMode false the result holds
        /// visited directories; with it true, the files in each visited directory matching any of
        /// filesSearchPatterns, or, with filesSearchPatternIncludeDirsOnly, each directory holding
        /// such a file. Include and exclude regexes filter full paths case-insensitively.
        /// logReport, when given, gets a success or failure entry per path, later entries
        /// overwriting earlier ones.
        /// </summary>
        public static List<string> GetFilesOrDirsRecursive(string root, string searchPattern, string includeRegEx, string excludeRegEx,bool filesMode,List<string> filesSearchPatterns,bool recursive = true,Dictionary<string,MultiParamResult> logReport = null,bool filesSearchPatternIncludeDirsOnly = false)
        {
            // Stack Recursion
            var stack = new Stack<string>(50);

            Regex regexInclude = null;
            Regex regexExclude = null;
            // Local function over the captured regexes, which are assigned below before its first
            // call. A missing include regex admits everything, and exclude wins over include.
            bool ShouldInclude(String currentDir)
            {
                var include = (regexInclude == null || (regexInclude != null && regexInclude.IsMatch(currentDir)));
                var exclude = (regexExclude != null && regexExclude.IsMatch(currentDir));
                return include && !exclude;
            }

            if (!String.IsNullOrEmpty(includeRegEx))
            {
                regexInclude = new Regex(includeRegEx,RegexOptions.IgnoreCase);
            }
            if (!String.IsNullOrEmpty(excludeRegEx))
            {
                regexExclude = new Regex(excludeRegEx,RegexOptions.IgnoreCase);
            }
            // Results 
            var result = new List<string>();

            LogHelper.Debug("Folder " + root );
            // A missing root is recorded in logReport before the ArgumentException is thrown, so
            // the report holds the reason.
            if (!Directory.Exists(root))
            {
                if(logReport != null)
                    logReport[root] = MultiParamResult.Create(false, "Does not exists");
                throw new ArgumentException();
            }
            stack.Push(root);

            // Stack order makes this depth-first: the last subdirectory pushed is the next one
            // visited.
            while (stack.Count > 0)
            {
                String currentdir = stack.Pop();

                // In directory mode the root itself is a candidate too, filtered like the rest;
                // the regexes decide inclusion only, and an excluded directory is still descended
                // into.
                if (!filesMode && ShouldInclude(currentdir))
                {
                    result.Add(currentdir);
                }
                String[] subdirs = null;
                try
                {
                    // Without recursive, subdirs stays null and only root is visited.
                    if (recursive )
                    {
                        subdirs = Directory.GetDirectories(currentdir, searchPattern);
                    }

                    // The success entry is written before files are read; a later file-listing
                    // failure overwrites it with false.
                    if(logReport != null)
                        logReport[currentdir] = MultiParamResult.Create(true, null);
                }
                catch (Exception ex)
                {
                    var msg = ex.LogExceptionError("GetFilesOrDirsRecursive");
                    if(logReport != null)
                        logReport[currentdir] = MultiParamResult.Create(false, msg);
                    // A directory that can't be listed contributes no files, and its subtree is
                    // not visited.
                    continue;
                }

                if (filesMode)
                {
                    // Case-insensitive set, so a file matched by several patterns is added once.
                    HashSet<string> matchedFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    try
                    {
                        foreach (string filesSearchPattern in filesSearchPatterns)
                        {
                            string[] filesPerType = Directory.GetFiles(currentdir, filesSearchPattern);  
                            if (filesPerType.Length > 0)
                            {
                                // Once any pattern finds a file, only the directory's own path is
                                // added and the remaining patterns are skipped; that path then
                                // goes through ShouldInclude like a file.
                                if (filesSearchPatternIncludeDirsOnly)
                                {
                                    matchedFiles.Add(Path.GetDirectoryName(filesPerType.FirstOrDefault()));
                                    break;
                                }
                                else
                                {
                                    matchedFiles.UnionWith(filesPerType);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        var msg = ex.LogExceptionError("Files mode Exception");
                        if(logReport != null)
                            logReport[currentdir] = MultiParamResult.Create(false, msg);
                        // This continue also skips pushing the subdirectories already read, so the
                        // subtree below is not visited.
                        continue;
                    }
                    foreach (var file in matchedFiles)
                    {

                        try
                        {
                            // The regexes test the file's full path, so they can match folder
                            // names as well as file names.
                            if (!ShouldInclude(file))
                            {
                                continue;
                            }
                            // FullName gives the absolute form of the path, which is also the
                            // logReport key.
                            var fi = new FileInfo(file);
                            result.Add(fi.FullName);
                            if(logReport != null)
                                logReport[fi.FullName] = MultiParamResult.Create(true, null);
                        }
                        catch (Exception ex)
                        {
                            var msg = ex.LogExceptionError("Files mode Exception");
                            if(logReport != null)
                                logReport[file] = MultiParamResult.Create(false, msg);
                        }
                    }
                }
                

                // Pushed after this directory's files are handled; subdirs is non-null only when
                // GetDirectories ran.
                if (subdirs != null && recursive)
                    foreach (String dir in subdirs)
                    {
                        stack.Push(dir);
                    }
            }

            return result;
        }



        #endregion
        #region Paths Manipulations - From PhysicalFileSystem
        public static String NormalizePath(this String path)
        {
            return Path.GetFullPath(new Uri(path).LocalPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Exactly one trailing backslash, since NormalizePath removes any that were there.
        /// </summary>
        public static string DirectoryEnsureBackslash(string path)
        {
            return DirectoryUtils.NormalizePath(path) + @"\";
        }
        /// <summary>
        /// Normalizing first keeps a trailing separator from making the path its own parent:
        /// "C:\a\b\" gives "C:\a".
        /// </summary>
        public static String GetParentDir(String path)
        {
            return Path.GetDirectoryName(NormalizePath(path));
        }

        /// <summary>
        /// Parent directory with backslashes turned into '/'.
        /// </summary>
        public static String GetDirectoryNameUnix(String path)
        {
            return Path.GetDirectoryName(path).Replace('\\', '/');
        }

        /// <summary>
        /// Each run of one to four slashes, or of one to four backslashes, becomes one '/'.
        /// Example: "C:\\a//b" gives "C:/a/b"; a run of five '/' splits into runs of four and one
        /// and becomes "//"; a mixed run such as "\/" is two runs and also becomes "//".
        /// </summary>
        public static string NormalizeAndReplaceToUnixSlashes(string str)
        {
            return Regex.Replace(str, "/{1,4}|\\\\{1,4}", "/");
        }

        /// <summary>
        /// Same replacement as NormalizeAndReplaceToUnixSlashes, then trailing '/' removed; "/"
        /// alone becomes an empty string.
        /// </summary>
        public static string NormalizePathUnix(string str)
        {
            return Regex.Replace(str, "/{1,4}|\\\\{1,4}", "/").TrimEnd('/');
        }

        /// <summary>
        /// The raw CmpNoCase comparison comes first, so identical strings match even when they
        /// couldn't be normalized; otherwise both are normalized and compared again. Any
        /// normalization failure, such as a relative path rejected by Uri, is logged and gives
        /// false.
        /// </summary>
        public static bool IsSamePath(string path1, string path2)
        {
            if (StringUtils.CmpNoCase(path1, path2))
                return true; ;

            try
            {
                return StringUtils.CmpNoCase(NormalizePath(path1), NormalizePath(path2));
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("IsSamePath path1=" + path1 + " path2=" + path2);
            }
            return false;
        }


        /// <summary>
        /// Creation time in UTC as the managed API reports it; GetDirectoryExtraInfo turns it into
        /// Unix milliseconds.
        /// </summary>
        public static DateTime GetDirectoryCreateTimeUtc(string path)
        {
            return Directory.GetCreationTimeUtc(path);
        }

        /// <summary>
        /// extension must include its dot, e.g. "log" and ".txt"; the result is a free path in the
        /// temp folder, not a created file.
        /// </summary>
        public static string NextAvailableFileInTemp(string name, string extension)
        {
            return NextAvailableFilename(Path.Combine(Path.GetTempPath(), name + extension));
        }

        /// <summary>
        /// Returns path when no file has it; otherwise a " (n)" variant. Example: an existing
        /// "C:\t\report.txt" gives the pattern "C:\t\report ({0}).txt" for GetNextFilename. Only
        /// files are checked, not directories.
        /// </summary>
        public static string NextAvailableFilename(this string path)
        {
            // Short-cut if already available
            if (!File.Exists(path))
                return path;

            // Braces are doubled so string.Format keeps them, leaving the number pattern's {0} as
            // the only placeholder.
            string escaped = path.Replace("{", "{{").Replace("}", "}}");

            // If path has extension then insert the number pattern just before the extension and return next filename
            if (Path.HasExtension(path))
                return GetNextFilename(escaped.Insert(escaped.LastIndexOf(Path.GetExtension(escaped)), numberPattern));

            // Otherwise just append the pattern to the path and return next filename
            return GetNextFilename(escaped + numberPattern);
        }

        /// <summary>
        /// Finds a number n whose name is free and, for n above 1, whose predecessor exists: it
        /// doubles until a free number turns up, then bisects. Gaps are not filled: with (1), (2)
        /// and (4) present, doubling stops at min 4, max 8, pivots 6 and 5 are free, and the result
        /// is (5) although (3) is free.
        /// </summary>
        private static string GetNextFilename(string pattern)
        {
            // A pattern with no {0} formats to itself, so the equality check below detects it.
            // Braces already in the path, such as "a{x}.txt", are doubled by the caller so that
            // string.Format keeps them literal.
            string tmp = string.Format(pattern, 1);
            if (tmp == pattern)
                throw new System.ArgumentException("The pattern must include an index place-holder", "pattern");

            if (!File.Exists(tmp))
                return tmp; // short-circuit if no matches

            // Loop invariant: the name for min exists and the name for max has not been found.
            int min = 1, max = 2; // min is inclusive, max is exclusive/untested

            // Doubling keeps the number of File.Exists calls near 2·log2(n) instead of n.
            while (File.Exists(string.Format(pattern, max)))
            {
                min = max;
                max *= 2;
            }

            // Bisect until min and max are adjacent; max is then the free number just above an
            // existing one. Example with (1) to (3) present: doubling stops at min 2, max 4; pivot
            // 3 exists, so min becomes 3 and the result is (4).
            while (max != min + 1)
            {
                int pivot = (max + min) / 2;
                if (File.Exists(string.Format(pattern, pivot)))
                    min = pivot;
                else
                    max = pivot;
            }

            return string.Format(pattern, max);
        }

        /// <summary>
        /// Suffix shared by the file and directory variants; {0} is the counter.
        /// </summary>
        private static readonly string numberPattern = " ({0})";
        #endregion

        /// <summary>
        /// The directory path unchanged if nothing stands there; otherwise the first free " (n)" variant.
        /// </summary>
        public static string NextAvailableDirectoryName(string path)
        {
            // Both a directory and a file block a name, so the result is free for either.
            if (!Directory.Exists(path) && !File.Exists(path))
                return path;
            // Trailing separators are dropped so "C:\x\" yields "C:\x (1)" rather than a suffix
            // after the separator.
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Linear scan from 1 that returns the lowest free number; it ends only when a free
            // candidate is found.
            for (int i = 1; ; i++)
            {
                // Only numberPattern is formatted, so braces in path need no escaping here.
                var candidate = trimmed + string.Format(numberPattern, i);
                if (!Directory.Exists(candidate) && !File.Exists(candidate))
                    return candidate;
            }
        }
    }
}
