/*
 * Presents an async, "/"-separated app file system to SMBLibrary's server through its synchronous
 * INTFileStore interface, blocking on every Task it calls. CreateFile turns an SMB path into the
 * internal form, decides between opening and creating by the create disposition, and returns a
 * FileHandle as the opaque handle. Every later call casts that handle back. Reads, writes, flushes
 * and size changes go through one stream per handle, opened on first use and guarded by the
 * handle's lock. CloseFile disposes the stream and carries out any pending delete. Exceptions
 * become NT status codes in ToNTStatus, and the store answers STATUS_NOT_SUPPORTED for locking,
 * security, notifications and device controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LibUtils;
using SMBLibrary;

namespace SMBLib.Server
{
    using NTStatus = SMBLibrary.NTStatus;
    using FileAttributes = SMBLibrary.FileAttributes;

    /// <summary>
    /// Serves an app file system (async, "/" separated paths relative to its root, "" being the
    /// root) as the synchronous NT file store SMBLibrary's server works on. It runs on
    /// SMBLibrary's threads, which have no synchronization context, so it waits for the Tasks.
    /// </summary>
    public class FileSystemStore : INTFileStore
    {
        /// <summary>
        /// Sizes reported to clients are rounded up to this unit, and volume sizes are counted in
        /// it. With the 512-byte sectors reported below, one unit is 8 sectors.
        /// </summary>
        private const int AllocationUnit = 4096;

        /// <summary>
        /// Every handle and query goes through this one file system. Apart from IsLairt, the store
        /// keeps no other state of its own; each open file's state lives in its FileHandle.
        /// </summary>
        private readonly IFileSystem m_fileSystem;

        public FileSystemStore(IFileSystem pFileSystem)
        {
            m_fileSystem = pFileSystem;
        }

        /// <summary>
        /// While set, file data moves at the slow fixed rate (SlowSpeed).
        /// </summary>
        internal bool IsLairt { get; set; }

        /// <summary>
        /// Returns the file system the store was built with.
        /// </summary>
        public IFileSystem GetRootFileSystem()
        {
            return m_fileSystem;
        }

        /// <summary>
        /// Returns the same instance as GetRootFileSystem rather than a new one, so every caller
        /// shares it.
        /// </summary>
        public IFileSystem CreateFileSystem()
        {
            return m_fileSystem;
        }

        /// <summary>
        /// SMBLibrary receives this object as the opaque handle, and every public method casts it
        /// back. Its Stream is opened lazily by OpenStream, or by Truncate during an overwrite, and
        /// is disposed in CloseFile.
        /// </summary>
        private class FileHandle
        {
            /// <summary>
            /// The path is in file-system form, such as "dir/file", with "" for the root. Rename
            /// rewrites it while holding Lock.
            /// </summary>
            public string Path;
            public bool IsDirectory;
            /// <summary>
            /// Set from the desired access in CreateFile, or forced on by an overwrite. It decides
            /// whether the stream opens ReadWrite or Read, and WriteFile and SetLength refuse to
            /// run without it.
            /// </summary>
            public bool CanWrite;
            /// <summary>
            /// Set by FILE_DELETE_ON_CLOSE or by FileDispositionInformation, reported as
            /// DeletePending, and acted on only in CloseFile.
            /// </summary>
            public bool DeleteOnClose;
            /// <summary>
            /// Kept only so that FileAllInformation can report it back as the access flags.
            /// </summary>
            public AccessMask DesiredAccess;
            /// <summary>
            /// Stays null until the first read, write or end-of-file change, or an overwrite in
            /// CreateFile.
            /// </summary>
            public Stream Stream;
            /// <summary>
            /// Serializes use of Stream and changes to Path, because SMBLibrary may call in for the
            /// same handle from different threads.
            /// </summary>
            public readonly object Lock = new object();
        }

        /// <summary>
        /// GetResult rethrows the task's own exception instead of wrapping it in an
        /// AggregateException, as Task.Result would. That lets ToNTStatus match types such as
        /// FileNotFoundException directly.
        /// </summary>
        private static T Wait<T>(Task<T> pTask)
        {
            return pTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// This is the same unwrapping wait, for Tasks that return no value.
        /// </summary>
        private static void Wait(Task pTask)
        {
            pTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// "\dir\file" or "dir\file::$DATA" as SMB gives it, to "dir/file".
        /// </summary>
        private static string ToFileSystemPath(string pPath)
        {
            // For example, "\dir\file::$DATA" becomes "/dir/file::$DATA", then "dir/file::$DATA"
            // after trimming slashes. A null path or "\" becomes "", which is the root.
            string vPath = (pPath ?? string.Empty).Replace('\\', '/').Trim('/');
            // The suffix match ignores case. Only ":$DATA" is cut, so "dir/file::$DATA" becomes
            // "dir/file:" here, and the TrimEnd below removes the remaining colon.
            if (vPath.EndsWith(":$DATA", StringComparison.OrdinalIgnoreCase))
            {
                vPath = vPath.Substring(0, vPath.Length - ":$DATA".Length);
            }
            return vPath.TrimEnd(':');
        }

        /// <summary>
        /// For example, "a/b/c" gives "a/b", while "a" and "" both give "", the root.
        /// </summary>
        private static string GetParentPath(string pPath)
        {
            int vIndex = pPath.LastIndexOf('/');
            return vIndex < 0 ? string.Empty : pPath.Substring(0, vIndex);
        }

        /// <summary>
        /// A path with no slash gives LastIndexOf -1, so Substring starts at 0 and returns the
        /// whole string. For example, "a/b/c" gives "c" and "c" gives "c".
        /// </summary>
        private static string GetName(string pPath)
        {
            return pPath.Substring(pPath.LastIndexOf('/') + 1);
        }

        private FileSystemEntry GetEntry(string pPath)
        {
            // A null entry means the path does not exist. Each caller turns that into the NT
            // status that fits its own request.
            FileSystemEntry vEntry = Wait(m_fileSystem.GetEntry(pPath));
            if (vEntry == null && pPath.Length == 0)
            {
                // The root exists even when the file system gives no entry for it.
                vEntry = new FileSystemEntry(string.Empty, string.Empty, true, 0, DateTime.Now, DateTime.Now, DateTime.Now, false, false, false);
            }
            return vEntry;
        }

        private static NTStatus ToNTStatus(Exception pException)
        {
            // Unwraps an AggregateException that reaches here in case some exception arrives
            // wrapped, then logs the real exception.
            Exception vException = pException is AggregateException ? pException.GetBaseException() : pException;
            MyDebug.WriteLine("FileSystemStore: {0}", vException);
            // The order of tests matters here. FileNotFoundException and
            // DirectoryNotFoundException both derive from IOException, so they must be matched
            // before the general IOException branch below.
            if (vException is FileNotFoundException)
            {
                return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
            }
            if (vException is DirectoryNotFoundException)
            {
                return NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
            }
            if (vException is UnauthorizedAccessException)
            {
                return NTStatus.STATUS_ACCESS_DENIED;
            }
            if (vException is IOException)
            {
                // Windows error codes (sharing and lock violation; disk full) or, on Unix, errno (ENOSPC).
                int vError = vException.HResult & 0xFFFF;
                if (vError == 32 || vError == 33)
                {
                    return NTStatus.STATUS_SHARING_VIOLATION;
                }
                if (vError == 28 || vError == 39 || vError == 112)
                {
                    return NTStatus.STATUS_DISK_FULL;
                }
            }
            // Anything else, including an IOException with a code not listed above, is reported as
            // a data error.
            return NTStatus.STATUS_DATA_ERROR;
        }

        private static long GetAllocationSize(long pSize)
        {
            // Rounds up to a whole unit. For example, 0 stays 0, 1 and 4096 both give 4096, and
            // 4097 gives 8192.
            return (pSize + AllocationUnit - 1) / AllocationUnit * AllocationUnit;
        }

        /// <summary>
        /// A stable number for a path (FNV-1a), standing for the file id SMB asks for.
        /// </summary>
        private static long GetFileId(string pPath)
        {
            // This is the standard 64-bit FNV offset basis. The path is upper-cased first, so
            // paths that differ only in case get the same id.
            ulong vHash = 14695981039346656037;
            foreach (char vChar in pPath.ToUpperInvariant())
            {
                // XORs the character in, then multiplies by the 64-bit FNV prime. The
                // multiplication wraps around in 64 bits in the default unchecked context.
                vHash = (vHash ^ vChar) * 1099511628211;
            }
            // Clearing the top bit keeps the cast result non-negative. Directory listings cast it
            // back to ulong for FileId.
            return (long)(vHash & 0x7FFFFFFFFFFFFFFF);
        }

        private static FileAttributes GetAttributes(FileSystemEntry pEntry)
        {
            // A directory starts with the Directory flag, and anything else starts with no flags.
            FileAttributes vAttributes = pEntry.IsDirectory ? FileAttributes.Directory : 0;
            if (pEntry.IsReadonly)
            {
                vAttributes |= FileAttributes.ReadOnly;
            }
            if (pEntry.IsHidden)
            {
                vAttributes |= FileAttributes.Hidden;
            }
            if (pEntry.IsArchived)
            {
                vAttributes |= FileAttributes.Archive;
            }
            // Normal is reported only when no other flag is set. For example, a plain file with no
            // flags gives Normal, and a hidden file gives Hidden alone.
            return vAttributes == 0 ? FileAttributes.Normal : vAttributes;
        }

        /// <summary>
        /// Prefers the open stream's length, so a size changed through this handle shows even
        /// before the entry reflects it. It falls back to the entry's size when no stream is open
        /// or the stream cannot seek. Callers hold the handle's lock.
        /// </summary>
        private long GetSize(FileHandle pHandle, FileSystemEntry pEntry)
        {
            Stream vStream = pHandle?.Stream;
            if (vStream != null && vStream.CanSeek)
            {
                return vStream.Length;
            }
            return (long)pEntry.Size;
        }

        private void Throttle(int pByteCount)
        {
            // Zero-byte transfers are never delayed. Callers invoke this after releasing the
            // handle lock, so the sleep holds the SMBLibrary thread but not other operations on
            // the same handle.
            if (IsLairt && pByteCount > 0)
            {
                Thread.Sleep(SlowSpeed.DelayFor(pByteCount));
            }
        }

        private bool IsEmptyDirectory(string pPath)
        {
            List<FileSystemEntry> vEntries = Wait(m_fileSystem.ListEntriesInDirectory(pPath));
            // A null listing counts as empty.
            return vEntries == null || vEntries.Count == 0;
        }

        /// <summary>
        /// Opens the stream once and reuses it until CloseFile. FileMode.Open never creates a file.
        /// FileShare.ReadWrite lets other handles to the same file open their own streams at the
        /// same time. Callers must hold the handle's lock.
        /// </summary>
        private Stream OpenStream(FileHandle pHandle)
        {
            if (pHandle.Stream == null)
            {
                FileAccess vAccess = pHandle.CanWrite ? FileAccess.ReadWrite : FileAccess.Read;
                pHandle.Stream = Wait(m_fileSystem.OpenFile(pHandle.Path, FileMode.Open, vAccess, FileShare.ReadWrite, FileOptions.None));
            }
            return pHandle.Stream;
        }

        /// <summary>
        /// Called only from CreateFile during an overwrite, on a fresh handle whose Stream is still
        /// null, so no earlier stream is replaced.
        /// </summary>
        private void Truncate(FileHandle pHandle)
        {
            Stream vStream = Wait(m_fileSystem.OpenFile(pHandle.Path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None));
            // The explicit SetLength(0) also empties a stream that still reports content after
            // being opened with FileMode.Create.
            if (vStream.CanSeek && vStream.Length > 0)
            {
                vStream.SetLength(0);
            }
            pHandle.Stream = vStream;
        }

        /// <summary>
        /// Works in three steps: look up the mapped path, then open or create according to the
        /// disposition and the directory/non-directory options, then build the handle and truncate
        /// if overwriting. fileStatus tells the client what happened. It stays FILE_DOES_NOT_EXIST
        /// on most failures.
        /// </summary>
        public NTStatus CreateFile(out object handle, out FileStatus fileStatus, string path, AccessMask desiredAccess, FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, SecurityContext securityContext)
        {
            handle = null;
            fileStatus = FileStatus.FILE_DOES_NOT_EXIST;
            try
            {
                string vPath = ToFileSystemPath(path);
                // FILE_DIRECTORY_FILE asks for a directory and FILE_NON_DIRECTORY_FILE for a file.
                // With neither set, either kind is accepted when opening.
                bool vWantsDirectory = (createOptions & CreateOptions.FILE_DIRECTORY_FILE) != 0;
                bool vWantsFile = (createOptions & CreateOptions.FILE_NON_DIRECTORY_FILE) != 0;
                FileSystemEntry vEntry = GetEntry(vPath);

                if (vEntry == null)
                {
                    // FILE_OPEN and FILE_OVERWRITE never create. The parent check picks the
                    // status: for "a/b", a directory "a" gives NAME_NOT_FOUND, and a missing "a"
                    // gives PATH_NOT_FOUND.
                    if (createDisposition == CreateDisposition.FILE_OPEN || createDisposition == CreateDisposition.FILE_OVERWRITE)
                    {
                        FileSystemEntry vParent = GetEntry(GetParentPath(vPath));
                        return vParent != null && vParent.IsDirectory ? NTStatus.STATUS_OBJECT_NAME_NOT_FOUND : NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
                    }
                    // The remaining dispositions, such as FILE_CREATE, FILE_OPEN_IF,
                    // FILE_OVERWRITE_IF and FILE_SUPERSEDE, create the entry, but only inside an
                    // existing directory.
                    FileSystemEntry vParentDirectory = GetEntry(GetParentPath(vPath));
                    if (vParentDirectory == null || !vParentDirectory.IsDirectory)
                    {
                        return NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
                    }
                    // Only FILE_DIRECTORY_FILE selects a directory. Without it, a file is created.
                    vEntry = vWantsDirectory ? Wait(m_fileSystem.CreateDirectory(vPath)) : Wait(m_fileSystem.CreateFile(vPath));
                    // If the file system returns no entry for the new item, the request is refused
                    // as access denied.
                    if (vEntry == null)
                    {
                        return NTStatus.STATUS_ACCESS_DENIED;
                    }
                    fileStatus = FileStatus.FILE_CREATED;
                }
                else
                {
                    // FILE_CREATE insists on a new name, so an existing entry is a collision, and
                    // fileStatus reports it as existing.
                    if (createDisposition == CreateDisposition.FILE_CREATE)
                    {
                        fileStatus = FileStatus.FILE_EXISTS;
                        return NTStatus.STATUS_OBJECT_NAME_COLLISION;
                    }
                    // Opening an existing entry must match the requested kind.
                    if (vWantsDirectory && !vEntry.IsDirectory)
                    {
                        return NTStatus.STATUS_NOT_A_DIRECTORY;
                    }
                    if (vWantsFile && vEntry.IsDirectory)
                    {
                        return NTStatus.STATUS_FILE_IS_A_DIRECTORY;
                    }
                    fileStatus = FileStatus.FILE_OPENED;
                }

                // Any one of these bits makes the handle writable. For example, a desiredAccess of
                // only GENERIC_READ leaves CanWrite false, so the stream opens read-only and
                // WriteFile answers ACCESS_DENIED.
                const AccessMask WriteAccess = (AccessMask)(FileAccessMask.FILE_WRITE_DATA | FileAccessMask.FILE_APPEND_DATA) | AccessMask.GENERIC_WRITE | AccessMask.GENERIC_ALL;
                FileHandle vHandle = new FileHandle
                {
                    Path = vPath,
                    IsDirectory = vEntry.IsDirectory,
                    CanWrite = !vEntry.IsDirectory && (desiredAccess & WriteAccess) != 0,
                    DeleteOnClose = (createOptions & CreateOptions.FILE_DELETE_ON_CLOSE) != 0,
                    DesiredAccess = desiredAccess,
                };

                bool vIsOverwrite = createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF || createDisposition == CreateDisposition.FILE_SUPERSEDE;
                // Only an opened existing entry is truncated, because one created just above is
                // already empty.
                if (fileStatus == FileStatus.FILE_OPENED && vIsOverwrite)
                {
                    if (vEntry.IsDirectory)
                    {
                        return NTStatus.STATUS_FILE_IS_A_DIRECTORY;
                    }
                    // CanWrite is forced on so that the handle matches the ReadWrite stream
                    // Truncate leaves on it, even if the client asked only for read access.
                    vHandle.CanWrite = true;
                    Truncate(vHandle);
                    fileStatus = createDisposition == CreateDisposition.FILE_SUPERSEDE ? FileStatus.FILE_SUPERSEDED : FileStatus.FILE_OVERWRITTEN;
                }
                handle = vHandle;
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                // An exception from any wait above ends up here as an NT status, and handle stays
                // null.
                return ToNTStatus(ex);
            }
        }

        public NTStatus CloseFile(object handle)
        {
            // Holding the lock means a read or write still running on another thread cannot use
            // the stream while it is disposed.
            FileHandle vHandle = (FileHandle)handle;
            try
            {
                lock (vHandle.Lock)
                {
                    // The stream is disposed before any delete, so the file is no longer open when
                    // it is removed.
                    vHandle.Stream?.Dispose();
                    vHandle.Stream = null;
                    // The root, path "", is never deleted.
                    if (vHandle.DeleteOnClose && vHandle.Path.Length > 0)
                    {
                        if (vHandle.IsDirectory && !IsEmptyDirectory(vHandle.Path))
                        {
                            // A non-empty directory is kept. Its stream was already disposed
                            // above, so the handle is still closed in effect.
                            return NTStatus.STATUS_DIRECTORY_NOT_EMPTY;
                        }
                        Wait(m_fileSystem.Delete(vHandle.Path));
                    }
                }
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToNTStatus(ex);
            }
        }

        public NTStatus ReadFile(out byte[] data, object handle, long offset, int maxCount)
        {
            data = null;
            FileHandle vHandle = (FileHandle)handle;
            // Directories have no data to read.
            if (vHandle.IsDirectory)
            {
                return NTStatus.STATUS_INVALID_DEVICE_REQUEST;
            }
            try
            {
                lock (vHandle.Lock)
                {
                    Stream vStream = OpenStream(vHandle);
                    // Each call seeks to the client's offset, because the handle keeps no file
                    // position between calls.
                    vStream.Seek(offset, SeekOrigin.Begin);
                    byte[] vBuffer = new byte[maxCount];
                    int vTotal = 0;
                    int vRead;
                    // Stream.Read may return fewer bytes than asked, so the loop reads until
                    // maxCount bytes are collected or a read returns 0 at the end.
                    while (vTotal < maxCount && (vRead = vStream.Read(vBuffer, vTotal, maxCount - vTotal)) > 0)
                    {
                        vTotal += vRead;
                    }
                    // For example, asking for 65536 bytes at offset 0 of a 1000-byte file gives a
                    // 1000-byte array. An offset past the end gives an empty array and still
                    // reports success.
                    if (vTotal < maxCount)
                    {
                        Array.Resize(ref vBuffer, vTotal);
                    }
                    data = vBuffer;
                }
                // The delay is based on the bytes actually returned, not on maxCount.
                Throttle(data.Length);
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToNTStatus(ex);
            }
        }

        public NTStatus WriteFile(out int numberOfBytesWritten, object handle, long offset, byte[] data)
        {
            numberOfBytesWritten = 0;
            FileHandle vHandle = (FileHandle)handle;
            if (vHandle.IsDirectory)
            {
                return NTStatus.STATUS_INVALID_DEVICE_REQUEST;
            }
            // Write permission is checked before any stream is opened, so a read-only handle never
            // opens the file for writing.
            if (!vHandle.CanWrite)
            {
                return NTStatus.STATUS_ACCESS_DENIED;
            }
            try
            {
                lock (vHandle.Lock)
                {
                    Stream vStream = OpenStream(vHandle);
                    vStream.Seek(offset, SeekOrigin.Begin);
                    vStream.Write(data, 0, data.Length);
                    // Reports the full length, because Write either writes everything or throws
                    // and lands in the catch below.
                    numberOfBytesWritten = data.Length;
                }
                Throttle(data.Length);
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToNTStatus(ex);
            }
        }

        public NTStatus FlushFileBuffers(object handle)
        {
            FileHandle vHandle = (FileHandle)handle;
            try
            {
                lock (vHandle.Lock)
                {
                    // With no stream opened yet, nothing has been written through this handle and
                    // there is nothing to flush.
                    vHandle.Stream?.Flush();
                }
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToNTStatus(ex);
            }
        }

        /// <summary>
        /// Byte-range locks are not kept, so every lock request is refused.
        /// </summary>
        public NTStatus LockFile(object handle, long byteOffset, long length, bool exclusiveLock)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        /// <summary>
        /// No locks are ever granted, so there is nothing to unlock.
        /// </summary>
        public NTStatus UnlockFile(object handle, long byteOffset, long length)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        /// <summary>
        /// An SMB search pattern ("*", "*.txt", "a?c", the DOS wildcards &lt; &gt; ") as a
        /// case-insensitive regular expression.
        /// </summary>
        private static Regex GetSearchExpression(string pPattern)
        {
            // A null result means "match everything". QueryDirectory then skips regex matching and
            // also lists "." and "..".
            if (string.IsNullOrEmpty(pPattern) || pPattern == "*" || pPattern == "*.*" || pPattern == "<.*")
            {
                return null;
            }
            StringBuilder vExpression = new StringBuilder("^");
            foreach (char vChar in pPattern)
            {
                switch (vChar)
                {
                    case '*':
                    case '<':
                        // The asterisk and the DOS star "<" match any run of characters.
                        vExpression.Append(".*");
                        break;
                    case '?':
                    case '>':
                        // The question mark and the DOS question mark ">" become ".?", which
                        // matches at most one character.
                        vExpression.Append(".?");
                        break;
                    case '"':
                        // The DOS dot becomes an optional literal dot.
                        vExpression.Append("\\.?");
                        break;
                    default:
                        // Every other character is escaped, so it matches only itself. For
                        // example, "*.txt" becomes "^.*\.txt$" and, with IgnoreCase, matches
                        // "A.TXT".
                        vExpression.Append(Regex.Escape(vChar.ToString()));
                        break;
                }
            }
            vExpression.Append("$");
            // Singleline lets "." match a newline too, so wildcards cover any character.
            return new Regex(vExpression.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Builds one listing record of the requested class. Directories report size 0, ChangeTime
        /// repeats LastWriteTime, ShortName is always empty, and ids come from the path hash. An
        /// unknown class gives null.
        /// </summary>
        private static QueryDirectoryFileInformation GetDirectoryInformation(FileInformationClass pClass, string pName, string pPath, FileSystemEntry pEntry)
        {
            long vSize = pEntry.IsDirectory ? 0 : (long)pEntry.Size;
            long vAllocation = GetAllocationSize(vSize);
            FileAttributes vAttributes = GetAttributes(pEntry);
            switch (pClass)
            {
                case FileInformationClass.FileDirectoryInformation:
                    return new FileDirectoryInformation { FileName = pName, CreationTime = pEntry.CreationTime, LastAccessTime = pEntry.LastAccessTime, LastWriteTime = pEntry.LastWriteTime, ChangeTime = pEntry.LastWriteTime, EndOfFile = vSize, AllocationSize = vAllocation, FileAttributes = vAttributes };
                case FileInformationClass.FileFullDirectoryInformation:
                    return new FileFullDirectoryInformation { FileName = pName, CreationTime = pEntry.CreationTime, LastAccessTime = pEntry.LastAccessTime, LastWriteTime = pEntry.LastWriteTime, ChangeTime = pEntry.LastWriteTime, EndOfFile = vSize, AllocationSize = vAllocation, FileAttributes = vAttributes };
                case FileInformationClass.FileIdFullDirectoryInformation:
                    return new FileIdFullDirectoryInformation { FileName = pName, CreationTime = pEntry.CreationTime, LastAccessTime = pEntry.LastAccessTime, LastWriteTime = pEntry.LastWriteTime, ChangeTime = pEntry.LastWriteTime, EndOfFile = vSize, AllocationSize = vAllocation, FileAttributes = vAttributes, FileId = (ulong)GetFileId(pPath) };
                case FileInformationClass.FileBothDirectoryInformation:
                    return new FileBothDirectoryInformation { FileName = pName, ShortName = string.Empty, CreationTime = pEntry.CreationTime, LastAccessTime = pEntry.LastAccessTime, LastWriteTime = pEntry.LastWriteTime, ChangeTime = pEntry.LastWriteTime, EndOfFile = vSize, AllocationSize = vAllocation, FileAttributes = vAttributes };
                case FileInformationClass.FileIdBothDirectoryInformation:
                    return new FileIdBothDirectoryInformation { FileName = pName, ShortName = string.Empty, CreationTime = pEntry.CreationTime, LastAccessTime = pEntry.LastAccessTime, LastWriteTime = pEntry.LastWriteTime, ChangeTime = pEntry.LastWriteTime, EndOfFile = vSize, AllocationSize = vAllocation, FileAttributes = vAttributes, FileId = (ulong)GetFileId(pPath) };
                case FileInformationClass.FileNamesInformation:
                    return new FileNamesInformation { FileName = pName };
                default:
                    return null;
            }
        }

        public NTStatus QueryDirectory(out List<QueryDirectoryFileInformation> result, object handle, string fileName, FileInformationClass informationClass)
        {
            result = null;
            FileHandle vHandle = (FileHandle)handle;
            // Only a directory handle can be listed.
            if (!vHandle.IsDirectory)
            {
                return NTStatus.STATUS_INVALID_PARAMETER;
            }
            try
            {
                // The directory's own entry supplies the data for the "." and ".." records.
                FileSystemEntry vDirectory = GetEntry(vHandle.Path);
                if (vDirectory == null)
                {
                    return NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
                }
                Regex vExpression = GetSearchExpression(fileName);
                List<QueryDirectoryFileInformation> vResult = new List<QueryDirectoryFileInformation>();
                // This probe builds a "." record only to learn whether the information class is
                // supported, before any listing is fetched.
                if (GetDirectoryInformation(informationClass, ".", vHandle.Path, vDirectory) == null)
                {
                    return NTStatus.STATUS_NOT_SUPPORTED;
                }
                if (vExpression == null)
                {
                    // "." and ".." appear only for match-all patterns. ".." reuses this
                    // directory's entry for times and sizes, and takes its id from the parent
                    // path.
                    vResult.Add(GetDirectoryInformation(informationClass, ".", vHandle.Path, vDirectory));
                    vResult.Add(GetDirectoryInformation(informationClass, "..", GetParentPath(vHandle.Path), vDirectory));
                }
                // Every matching entry is returned in one call. A null listing counts as empty.
                List<FileSystemEntry> vEntries = Wait(m_fileSystem.ListEntriesInDirectory(vHandle.Path)) ?? new List<FileSystemEntry>();
                foreach (FileSystemEntry vEntry in vEntries)
                {
                    // Entry names are normalized and cut to their last segment. For example,
                    // "docs\a.txt" becomes "a.txt", and "sub/" becomes "sub".
                    string vName = GetName(vEntry.Name.Replace('\\', '/').TrimEnd('/'));
                    if (vExpression == null || vExpression.IsMatch(vName))
                    {
                        // Builds the child's full path, without a leading slash under the root, so
                        // its file id is computed from the same form of path as elsewhere.
                        string vPath = vHandle.Path.Length == 0 ? vName : vHandle.Path + "/" + vName;
                        vResult.Add(GetDirectoryInformation(informationClass, vName, vPath, vEntry));
                    }
                }
                result = vResult;
                // An empty result reports NO_SUCH_FILE. A match-all pattern always has at least
                // "." and "..", so it never gets that status.
                return vResult.Count == 0 ? NTStatus.STATUS_NO_SUCH_FILE : NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToNTStatus(ex);
            }
        }

        public NTStatus GetFileInformation(out FileInformation result, object handle, FileInformationClass informationClass)
        {
            result = null;
            FileHandle vHandle = (FileHandle)handle;
            try
            {
                // The entry is read again by path on each call, so a rename through this handle is
                // reflected.
                FileSystemEntry vEntry = GetEntry(vHandle.Path);
                if (vEntry == null)
                {
                    return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
                }
                long vSize;
                lock (vHandle.Lock)
                {
                    // The size is read under the lock because GetSize may read the length of a
                    // stream that another thread is writing.
                    vSize = vEntry.IsDirectory ? 0 : GetSize(vHandle, vEntry);
                }
                FileBasicInformation vBasic = new FileBasicInformation
                {
                    CreationTime = new SetFileTime(vEntry.CreationTime),
                    LastAccessTime = new SetFileTime(vEntry.LastAccessTime),
                    LastWriteTime = new SetFileTime(vEntry.LastWriteTime),
                    ChangeTime = new SetFileTime(vEntry.LastWriteTime),
                    FileAttributes = GetAttributes(vEntry),
                };
                // Every file reports exactly one link. DeletePending reflects only this handle's
                // own flag.
                FileStandardInformation vStandard = new FileStandardInformation
                {
                    AllocationSize = GetAllocationSize(vSize),
                    EndOfFile = vSize,
                    NumberOfLinks = 1,
                    DeletePending = vHandle.DeleteOnClose,
                    Directory = vEntry.IsDirectory,
                };
                switch (informationClass)
                {
                    case FileInformationClass.FileBasicInformation:
                        result = vBasic;
                        break;
                    case FileInformationClass.FileStandardInformation:
                        result = vStandard;
                        break;
                    case FileInformationClass.FileInternalInformation:
                        result = new FileInternalInformation { IndexNumber = GetFileId(vHandle.Path) };
                        break;
                    case FileInformationClass.FileEaInformation:
                        result = new FileEaInformation { EaSize = 0 };
                        break;
                    case FileInformationClass.FilePositionInformation:
                        // The position is always zero, because reads and writes take explicit
                        // offsets and the handle keeps no file pointer.
                        result = new FilePositionInformation();
                        break;
                    case FileInformationClass.FileNetworkOpenInformation:
                        result = new FileNetworkOpenInformation
                        {
                            CreationTime = vEntry.CreationTime,
                            LastAccessTime = vEntry.LastAccessTime,
                            LastWriteTime = vEntry.LastWriteTime,
                            ChangeTime = vEntry.LastWriteTime,
                            AllocationSize = vStandard.AllocationSize,
                            EndOfFile = vSize,
                            FileAttributes = vBasic.FileAttributes,
                        };
                        break;
                    case FileInformationClass.FileAllInformation:
                        FileAllInformation vAll = new FileAllInformation();
                        vAll.BasicInformation = vBasic;
                        vAll.StandardInformation = vStandard;
                        vAll.InternalInformation.IndexNumber = GetFileId(vHandle.Path);
                        // Echoes the access the client asked for at open time, not the access
                        // actually granted.
                        vAll.AccessInformation.AccessFlags = vHandle.DesiredAccess;
                        // The name is the path from the share root in backslash form. For example,
                        // "dir/file" gives "\dir\file", and the root gives "\".
                        vAll.NameInformation.FileName = "\\" + vHandle.Path.Replace('/', '\\');
                        result = vAll;
                        break;
                    case FileInformationClass.FileStreamInformation:
                        FileStreamInformation vStreams = new FileStreamInformation();
                        // A file reports its single unnamed data stream, while a directory reports
                        // no streams.
                        if (!vEntry.IsDirectory)
                        {
                            vStreams.Entries.Add(new FileStreamEntry { StreamName = "::$DATA", StreamSize = vSize, StreamAllocationSize = vStandard.AllocationSize });
                        }
                        result = vStreams;
                        break;
                    default:
                        return NTStatus.STATUS_NOT_SUPPORTED;
                }
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToNTStatus(ex);
            }
        }

        private static DateTime? GetTimeToSet(SetFileTime pTime)
        {
            // A time marked MustNotChange becomes null, which leaves that date as it is.
            return pTime.MustNotChange ? null : pTime.Time;
        }

        public NTStatus SetFileInformation(object handle, FileInformation information)
        {
            FileHandle vHandle = (FileHandle)handle;
            try
            {
                // The information kind is chosen by the runtime type of the object.
                if (information is FileBasicInformation vBasic)
                {
                    // All four dates are passed together, with null for each one the client does
                    // not change.
                    Wait(m_fileSystem.SetDates(vHandle.Path, GetTimeToSet(vBasic.CreationTime), GetTimeToSet(vBasic.LastWriteTime), GetTimeToSet(vBasic.LastAccessTime), GetTimeToSet(vBasic.ChangeTime)));
                    // Attributes of 0 mean no change. Otherwise only Hidden, ReadOnly and Archive
                    // are passed on. For example, Normal alone clears all three.
                    if (vBasic.FileAttributes != 0)
                    {
                        Wait(m_fileSystem.SetAttributes(vHandle.Path, (vBasic.FileAttributes & FileAttributes.Hidden) != 0, (vBasic.FileAttributes & FileAttributes.ReadOnly) != 0, (vBasic.FileAttributes & FileAttributes.Archive) != 0));
                    }
                    return NTStatus.STATUS_SUCCESS;
                }
                // Both rename forms carry the same two values and go to the same Rename.
                if (information is FileRenameInformationType2 vRename2)
                {
                    return Rename(vHandle, vRename2.FileName, vRename2.ReplaceIfExists);
                }
                if (information is FileRenameInformationType1 vRename1)
                {
                    return Rename(vHandle, vRename1.FileName, vRename1.ReplaceIfExists);
                }
                if (information is FileDispositionInformation vDisposition)
                {
                    // A non-empty directory is refused when it is marked for deletion, not only at
                    // close. Clearing the mark is always accepted.
                    if (vDisposition.DeletePending && vHandle.IsDirectory && !IsEmptyDirectory(vHandle.Path))
                    {
                        return NTStatus.STATUS_DIRECTORY_NOT_EMPTY;
                    }
                    vHandle.DeleteOnClose = vDisposition.DeletePending;
                    return NTStatus.STATUS_SUCCESS;
                }
                if (information is FileEndOfFileInformation vEndOfFile)
                {
                    // Directories and read-only handles cannot change a file's length.
                    if (vHandle.IsDirectory || !vHandle.CanWrite)
                    {
                        return NTStatus.STATUS_ACCESS_DENIED;
                    }
                    lock (vHandle.Lock)
                    {
                        // Opens the stream if needed and sets the file to the given length,
                        // shrinking or growing it.
                        OpenStream(vHandle).SetLength(vEndOfFile.EndOfFile);
                    }
                    return NTStatus.STATUS_SUCCESS;
                }
                if (information is FileAllocationInformation)
                {
                    // Clients announce the size they are about to write; the file system allocates as it goes.
                    return NTStatus.STATUS_SUCCESS;
                }
                return NTStatus.STATUS_NOT_SUPPORTED;
            }
            catch (Exception ex)
            {
                return ToNTStatus(ex);
            }
        }

        private NTStatus Rename(FileHandle pHandle, string pNewName, bool pReplaceIfExists)
        {
            // The new name is a path from the share root and goes through the same mapping as in
            // CreateFile.
            string vDestination = ToFileSystemPath(pNewName);
            // The root cannot be renamed, and nothing can be renamed to the root.
            if (vDestination.Length == 0 || pHandle.Path.Length == 0)
            {
                return NTStatus.STATUS_ACCESS_DENIED;
            }
            FileSystemEntry vExisting = GetEntry(vDestination);
            // A rename to the same path in different letter case is not treated as a collision
            // with itself.
            bool vIsSameEntry = string.Equals(vDestination, pHandle.Path, StringComparison.OrdinalIgnoreCase);
            if (vExisting != null && !vIsSameEntry)
            {
                // An existing directory is never replaced. An existing file is replaced only when
                // the client allows it, by deleting it before the move.
                if (!pReplaceIfExists || vExisting.IsDirectory)
                {
                    return NTStatus.STATUS_OBJECT_NAME_COLLISION;
                }
                Wait(m_fileSystem.Delete(vDestination));
            }
            FileSystemEntry vParent = GetEntry(GetParentPath(vDestination));
            if (vParent == null || !vParent.IsDirectory)
            {
                return NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
            }
            // Move and the path update happen under the lock together. Without this, a stream
            // opened in between could resolve the old path.
            lock (pHandle.Lock)
            {
                Wait(m_fileSystem.Move(pHandle.Path, vDestination));
                pHandle.Path = vDestination;
            }
            return NTStatus.STATUS_SUCCESS;
        }

        public NTStatus GetFileSystemInformation(out FileSystemInformation result, FileSystemInformationClass informationClass)
        {
            result = null;
            try
            {
                switch (informationClass)
                {
                    case FileSystemInformationClass.FileFsVolumeInformation:
                        // The label is the text of the file system's name, and the creation time
                        // is reported as the current time.
                        result = new FileFsVolumeInformation { VolumeLabel = Wait(m_fileSystem.Name()).ToString(), VolumeCreationTime = DateTime.UtcNow, SupportsObjects = false };
                        break;
                    case FileSystemInformationClass.FileFsSizeInformation:
                        result = new FileFsSizeInformation
                        {
                            TotalAllocationUnits = Wait(m_fileSystem.Size()) / AllocationUnit,
                            AvailableAllocationUnits = Wait(m_fileSystem.FreeSpace()) / AllocationUnit,
                            SectorsPerAllocationUnit = AllocationUnit / 512,
                            BytesPerSector = 512,
                        };
                        break;
                    case FileSystemInformationClass.FileFsFullSizeInformation:
                        // Free space is fetched once and reported both as caller-available and
                        // actual-available units.
                        long vFreeUnits = Wait(m_fileSystem.FreeSpace()) / AllocationUnit;
                        result = new FileFsFullSizeInformation
                        {
                            TotalAllocationUnits = Wait(m_fileSystem.Size()) / AllocationUnit,
                            CallerAvailableAllocationUnits = vFreeUnits,
                            ActualAvailableAllocationUnits = vFreeUnits,
                            SectorsPerAllocationUnit = AllocationUnit / 512,
                            BytesPerSector = 512,
                        };
                        break;
                    case FileSystemInformationClass.FileFsDeviceInformation:
                        result = new FileFsDeviceInformation { DeviceType = SMBLibrary.DeviceType.Disk, Characteristics = DeviceCharacteristics.IsMounted };
                        break;
                    case FileSystemInformationClass.FileFsAttributeInformation:
                        result = new FileFsAttributeInformation
                        {
                            FileSystemAttributes = FileSystemAttributes.CasePreservedNames | FileSystemAttributes.UnicodeOnDisk,
                            MaximumComponentNameLength = 255,
                            FileSystemName = "NTFS",
                        };
                        break;
                    default:
                        return NTStatus.STATUS_NOT_SUPPORTED;
                }
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                return ToNTStatus(ex);
            }
        }

        /// <summary>
        /// Volume settings cannot be changed through this store.
        /// </summary>
        public NTStatus SetFileSystemInformation(FileSystemInformation information)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        /// <summary>
        /// No security descriptors are kept, so reading one is refused and result stays null.
        /// </summary>
        public NTStatus GetSecurityInformation(out SecurityDescriptor result, object handle, SecurityInformation securityInformation)
        {
            result = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        public NTStatus SetSecurityInformation(object handle, SecurityInformation securityInformation, SecurityDescriptor securityDescriptor)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        /// <summary>
        /// No change notifications are offered, so no request object is ever created.
        /// </summary>
        public NTStatus NotifyChange(out object ioRequest, object handle, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
        {
            ioRequest = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        /// <summary>
        /// Because NotifyChange never creates a request, there is nothing that could be cancelled.
        /// </summary>
        public NTStatus Cancel(object ioRequest)
        {
            return NTStatus.STATUS_NOT_SUPPORTED;
        }

        /// <summary>
        /// No device controls are handled, so output stays null.
        /// </summary>
        public NTStatus DeviceIOControl(object handle, uint ctlCode, byte[] input, out byte[] output, int maxOutputLength)
        {
            output = null;
            return NTStatus.STATUS_NOT_SUPPORTED;
        }
    }
}
