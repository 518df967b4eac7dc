/*
 * Defines the contract for a tree of files reached by paths relative to its root: async size
 * queries, entry lookup, creation, listing, deletion, moving, opening streams and setting
 * attributes or dates. FileSystem is an abstract base that leaves every interface member to
 * derived classes. It adds one convenience overload for opening a file without options.
 * FileSystemName is the answer type of Name, so a caller can tell which kind of tree it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace LibUtils
{
    /// <summary>
    /// The kinds of tree an IFileSystem reports from Name.
    /// </summary>
    public enum FileSystemName
    {
        Internal,
        StorageAccessFramework,
    }

    /// <summary>
    /// A tree of files and folders reached by paths relative to its root ("/" or "" is the root).
    /// GetEntry answers null for a path that does not exist.
    /// </summary>
    public interface IFileSystem
    {
        string PathSeparator { get; }
        Task<FileSystemName> Name();
        Task<long> Size();
        Task<long> FreeSpace();
        Task<FileSystemEntry> GetEntry(string path);
        Task<FileSystemEntry> CreateDirectory(string path);
        Task<FileSystemEntry> CreateFile(string path);
        Task<List<FileSystemEntry>> ListEntriesInDirectory(string path);
        Task Delete(string path);
        Task Move(string source, string destination);
        Task<Stream> OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options);
        Task SetAttributes(string path, bool? isHidden, bool? isReadonly, bool? isArchived);
        Task SetDates(string path, DateTime? creationDT, DateTime? lastWriteDT, DateTime? lastAccessDT, DateTime? changeTime);
    }

    public abstract class FileSystem : IFileSystem
    {
        public abstract string PathSeparator { get; }
        public abstract Task<FileSystemName> Name();
        public abstract Task<long> Size();
        public abstract Task<long> FreeSpace();
        public abstract Task<FileSystemEntry> GetEntry(string path);
        public abstract Task<FileSystemEntry> CreateDirectory(string path);
        public abstract Task<FileSystemEntry> CreateFile(string path);
        public abstract Task<List<FileSystemEntry>> ListEntriesInDirectory(string path);
        public abstract Task Delete(string path);
        public abstract Task Move(string source, string destination);
        public abstract Task<Stream> OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options);
        public abstract Task SetAttributes(string path, bool? isHidden, bool? isReadonly, bool? isArchived);
        public abstract Task SetDates(string path, DateTime? creationDT, DateTime? lastWriteDT, DateTime? lastAccessDT, DateTime? changeTime);

        /// <summary>
        /// Not part of IFileSystem, so it can be reached only through a FileSystem-typed reference;
        /// it forwards to the abstract five-argument OpenFile with FileOptions.None.
        /// </summary>
        public Task<Stream> OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return OpenFile(path, mode, access, share, FileOptions.None);
        }
    }
}
