using System;

namespace LibUtils
{
    /// <summary>
    /// One file or folder of a file system, as the lists, the copy service and the SMB share show it.
    /// </summary>
    public class FileSystemEntry
    {
        public FileSystemEntry(string fullName, string name, bool isDirectory, ulong size, DateTime creationTime, DateTime lastWriteTime, DateTime lastAccessTime, bool isHidden, bool isReadonly, bool isArchived)
            : this(fullName, name, isDirectory, size, creationTime, lastWriteTime, lastAccessTime, isHidden, isReadonly, isArchived, null)
        {
        }

        public FileSystemEntry(string fullName, string name, bool isDirectory, ulong size, DateTime creationTime, DateTime lastWriteTime, DateTime lastAccessTime, bool isHidden, bool isReadonly, bool isArchived, object nativeObject)
        {
            FullName = fullName;
            Name = name;
            IsDirectory = isDirectory;
            Size = size;
            CreationTime = creationTime;
            LastWriteTime = lastWriteTime;
            LastAccessTime = lastAccessTime;
            IsHidden = isHidden;
            IsReadonly = isReadonly;
            IsArchived = isArchived;
            NativeObject = nativeObject;
        }

        public string FullName { get; set; }
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsFile => !IsDirectory;
        public ulong Size { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public bool IsHidden { get; set; }
        public bool IsReadonly { get; set; }
        public bool IsArchived { get; set; }

        /// <summary>
        /// What the file system behind the entry keeps for it (a DocumentFile, an open Stream...).
        /// </summary>
        public object NativeObject { get; set; }
    }
}
