/*
 * Serves the tree under RootPath through the LibUtils.FileSystem contract by running shell
 * commands (stat, find, df, mkdir, touch, rm, mv, cat, chmod) over one AndroidRootAccess, one
 * command at a time under a lock. Paths are joined to RootPath and single-quoted before they reach
 * the shell, and entries are parsed from one fixed stat format. OpenFile works on a temporary
 * copy; its RootFileStream copies the file back with cat on dispose when opened for writing, then
 * deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LibUtils;
using Qualenix.Utils;

namespace Qualenix.FileEntries
{
    /// <summary>
    /// The files under RootPath as the root user sees them: every operation is a command of one root shell
    /// (AndroidRootAccess). An opened file is a private copy, written back when its stream is closed if it
    /// was opened for writing. Dispose ends the shell.
    /// </summary>
    public class RootFileSystem : LibUtils.FileSystem, IDisposable
    {
        /// <summary>
        /// The shell prints, per entry: type|size|change time|write time|access time|path (times in seconds
        /// since 1970).
        /// </summary>
        const string CST_StatFormat = "'%F|%s|%Z|%Y|%X|%n'";

        /// <summary>
        /// The one shell of every call; Execute locks on it so commands from parallel tasks do not
        /// interleave.
        /// </summary>
        readonly AndroidRootAccess mRootAccess = new AndroidRootAccess(true);

        public String RootPath { get; private set; }

        public override string PathSeparator
        {
            get { return "/"; }
        }

        public RootFileSystem(string pRoot)
        {
            this.RootPath = pRoot;
        }

        string FullPath(string pPath)
        {
            return LibUtils.Strings.Path.PathCombine(RootPath, pPath);
        }

        /// <summary>
        /// An embedded quote closes the quoted text, adds an escaped quote and reopens it: O'Neil
        /// becomes 'O'\''Neil'.
        /// </summary>
        static string Quote(string pText)
        {
            return "'" + pText.Replace("'", "'\\''") + "'";
        }

        internal List<string> Execute(string pCommand)
        {
            lock (mRootAccess)
            {
                return mRootAccess.ExecuteCommandExt(pCommand);
            }
        }

        public override Task<FileSystemName> Name()
        {
            return Task.FromResult(FileSystemName.Internal);
        }

        /// <summary>
        /// Total and available bytes of the volume, from "df -kP": its second line holds the 1K-blocks.
        /// </summary>
        long[] DiskFree()
        {
            // df -kP prints a header and then the volume line, where field 1 is the total and
            // field 3 the available 1K-blocks: 100 blocks give 102400 bytes. First throws if df
            // prints no second line.
            var vFields = Execute($"df -kP {Quote(RootPath)}").Skip(1).First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new[] { long.Parse(vFields[1]) * 1024, long.Parse(vFields[3]) * 1024 };
        }

        public override Task<long> Size()
        {
            return Task.FromResult(DiskFree()[0]);
        }

        public override Task<long> FreeSpace()
        {
            return Task.FromResult(DiskFree()[1]);
        }

        static FileSystemEntry ParseStat(string pLine)
        {
            // At most 6 parts, so a '|' inside the path stays in the last field; a line with fewer
            // fields yields null, which callers skip.
            var vFields = pLine.Split(new[] { '|' }, 6);
            if (vFields.Length < 6)
                return null;
            Func<string, DateTime> vDate = s => DateTimeOffset.FromUnixTimeSeconds(long.Parse(s)).LocalDateTime;
            string vFullName = vFields[5];
            bool vIsDirectory = vFields[0] == "directory";
            // A directory's size is 0 whatever stat printed; the name is the last segment without
            // a trailing slash, "/" names itself, and a leading dot marks it hidden.
            return new FileSystemEntry(vFullName, vFullName == "/" ? "/" : System.IO.Path.GetFileName(vFullName.TrimEnd('/')), vIsDirectory, vIsDirectory ? 0 : ulong.Parse(vFields[1]),
                vDate(vFields[2]), vDate(vFields[3]), vDate(vFields[4]), System.IO.Path.GetFileName(vFullName).StartsWith("."), false, false);
        }

        public override Task<FileSystemEntry> GetEntry(string path)
        {
            FileSystemEntry vEntry = null;
            try
            {
                // -L follows symbolic links, so a link reports its target. A Java
                // FileNotFoundException from the shell, or output with no parsable line, gives
                // null.
                vEntry = Execute($"stat -L -c {CST_StatFormat} {Quote(FullPath(path))}").Select(ParseStat).FirstOrDefault(a => a != null);
            }
            catch (Java.IO.FileNotFoundException)
            {
            }
            return Task.FromResult(vEntry);
        }

        public override Task<List<FileSystemEntry>> ListEntriesInDirectory(string path)
        {
            // The single trailing slash lets find enter a directory reached through a link. The
            // depth bounds list only direct children, "{{}}" becomes find's {} placeholder, "+"
            // passes many paths to one stat, errors are dropped, and directories come first.
            var vEntries = Execute($"find {Quote(FullPath(path).TrimEnd('/'))}/ -mindepth 1 -maxdepth 1 -exec stat -L -c {CST_StatFormat} {{}} + 2>/dev/null")
                .Select(ParseStat).Where(a => a != null).OrderByDescending(a => a.IsDirectory).ToList();
            return Task.FromResult(vEntries);
        }

        public override Task<FileSystemEntry> CreateDirectory(string path)
        {
            // -p also creates missing parents and accepts an existing directory; the result is a
            // fresh stat, null if nothing was made.
            Execute($"mkdir -p {Quote(FullPath(path))}");
            return GetEntry(path);
        }

        public override Task<FileSystemEntry> CreateFile(string path)
        {
            // On an existing file touch only updates its times.
            Execute($"touch {Quote(FullPath(path))}");
            return GetEntry(path);
        }

        public override Task Delete(string path)
        {
            Execute($"rm -rf {Quote(FullPath(path))}");
            return Task.CompletedTask;
        }

        public override Task Move(string source, string destination)
        {
            Execute($"mv {Quote(FullPath(source))} {Quote(FullPath(destination))}");
            return Task.CompletedTask;
        }

        public override async Task<Stream> OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
        {
            string vFullPath = FullPath(path);
            bool vExists = await GetEntry(path) != null;
            if (mode == FileMode.CreateNew && vExists)
                throw new IOException($"{vFullPath} exists");
            // As with FileStream: CreateNew needs the file absent, Open and Truncate need it
            // present, and OpenOrCreate, Create and Append take either.
            if ((mode == FileMode.Open || mode == FileMode.Truncate) && !vExists)
                throw new FileNotFoundException(vFullPath);

            string vCopy = System.IO.Path.GetTempFileName();
            // Old bytes are copied only when kept, so Create, Truncate and a new file start from
            // the empty temp file.
            if (vExists && mode != FileMode.Create && mode != FileMode.Truncate)
                Execute($"cat {Quote(vFullPath)} > {Quote(vCopy)}");
            var vStream = new RootFileStream(this, vFullPath, vCopy, access);
            if (mode == FileMode.Append)
                vStream.Seek(0, SeekOrigin.End);
            return vStream;
        }

        /// <summary>
        /// chmod a-w takes write from everyone, while u+w gives it back only to the owner.
        /// </summary>
        public override Task SetAttributes(string path, bool? isHidden, bool? isReadonly, bool? isArchived)
        {
            // Only read-only has a meaning here (the write bits); hidden and archived do not exist.
            if (isReadonly != null)
                Execute($"chmod {(isReadonly.Value ? "a-w" : "u+w")} {Quote(FullPath(path))}");
            return Task.CompletedTask;
        }

        public override Task SetDates(string path, DateTime? creationDT, DateTime? lastWriteDT, DateTime? lastAccessDT, DateTime? changeTime)
        {
            // Creation and change times cannot be set.
            if (lastWriteDT != null && lastWriteDT.Value >= Extends.First1970)
                Execute($"touch -c -m -d {lastWriteDT.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ} {Quote(FullPath(path))}");
            if (lastAccessDT != null && lastAccessDT.Value >= Extends.First1970)
                Execute($"touch -c -a -d {lastAccessDT.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ} {Quote(FullPath(path))}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Open RootFileStreams write back through this shell on close, so they should be disposed
        /// first.
        /// </summary>
        public void Dispose()
        {
            mRootAccess.Dispose();
        }

        /// <summary>
        /// The private copy of a file; on close it is written back (when opened for writing) and deleted.
        /// </summary>
        class RootFileStream : FileStream
        {
            readonly RootFileSystem mFileSystem;
            readonly string mTarget;
            readonly bool mIsWrite;
            bool mIsClosed;

            /// <summary>
            /// Any write access opens the copy read-write; mIsWrite records whether to copy it
            /// back.
            /// </summary>
            public RootFileStream(RootFileSystem pFileSystem, string pTarget, string pCopy, FileAccess pAccess)
                : base(pCopy, FileMode.Open, pAccess == FileAccess.Read ? FileAccess.Read : FileAccess.ReadWrite)
            {
                mFileSystem = pFileSystem;
                mTarget = pTarget;
                mIsWrite = pAccess != FileAccess.Read;
            }

            protected override void Dispose(bool disposing)
            {
                // The base disposal closes and flushes the copy before cat reads it; mIsClosed
                // stops a second Dispose from copying again, and the finally deletes the copy even
                // when the write-back throws.
                base.Dispose(disposing);
                if (disposing && !mIsClosed)
                {
                    mIsClosed = true;
                    try
                    {
                        if (mIsWrite)
                            mFileSystem.Execute($"cat {Quote(Name)} > {Quote(mTarget)}");
                    }
                    finally
                    {
                        File.Delete(Name);
                    }
                }
            }

            /// <summary>
            /// Runs the synchronous Dispose, so the write-back is done before the completed
            /// ValueTask returns.
            /// </summary>
            public override ValueTask DisposeAsync()
            {
                Dispose();
                return default;
            }
        }
    }
}
