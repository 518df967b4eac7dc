/*
 * Exposes the directory tree under a fixed root path as a LibUtils.FileSystem. Each operation maps
 * its relative path onto disk through PathCombine, which throws when the combined path resolves
 * outside the base. Paths with a colon-word suffix are named streams: they get placeholder entries
 * and empty memory streams, and delete, attribute and date calls ignore them. Size and free space
 * come from the drive whose root best prefixes RootPath, with long.MaxValue as the fallback. Most
 * overrides run synchronously and return completed tasks. Listing awaits a storage-permission step
 * first, and date changes can fall back to a RootFileSystem opened at "/".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Qualenix.Utils;
using LibUtils;

namespace Qualenix.FileEntries
{

    /// <summary>
    /// Holds a drive's name and its total and free sizes in bytes, as gathered by
    /// GetCurrentDriveInfo. Both sizes are long.MaxValue when the drive could not be queried.
    /// </summary>
    class DriveStats
    {
        public string Name;
        public long TotalSize;
        public long FreeSpace;
    }
    public class StorageFileSystem : LibUtils.FileSystem
    {

        /// <summary>
        /// Base directory that every incoming relative path is joined to, and the boundary
        /// PathCombine checks against. It is set once in the constructor.
        /// </summary>
        public String RootPath { get; private set; }

        /// <summary>
        /// Matches the '/' that EnsureInsideBase trims and appends when it compares paths.
        /// </summary>
        public override string PathSeparator
        {
            get { return "/"; }
        }

        /// <summary>
        /// pRoot is stored as given; nothing here checks that it exists or creates it.
        /// </summary>
        public StorageFileSystem(string pRoot)
        {
            this.RootPath = pRoot;
        }

        public override Task<FileSystemName> Name()
        {
            return Task.FromResult(FileSystemName.Internal);

        }

        /// <summary>
        /// Reports the total size from GetCurrentDriveInfo, which is long.MaxValue when the drive
        /// query failed.
        /// </summary>
        public override Task<long> Size()
        {

            long totalSize;
            totalSize = 0;
            DriveStats di;
            di = this.GetCurrentDriveInfo();
            if (di != null)
            {
                totalSize = di.TotalSize;

            }

            return Task.FromResult(totalSize);

        }

        /// <summary>
        /// Reports free space from GetCurrentDriveInfo. This is long.MaxValue when the query failed
        /// or the drive reported no free space at all.
        /// </summary>
        public override Task<long> FreeSpace()
        {
            long freeSpace;
            freeSpace = 0;

            DriveStats di;
            di = this.GetCurrentDriveInfo();
            if (di != null)
            {

                freeSpace = di.FreeSpace;
            }

            return Task.FromResult(freeSpace);

        }

        /// <summary>
        /// Joins path2 onto path1 with the LibUtils helper, then requires that the result still
        /// lies within path1. A combined path that resolves outside it throws
        /// UnauthorizedAccessException before any disk access. Every public operation uses RootPath
        /// as the base, and listing uses the listed directory.
        /// </summary>
        string PathCombine(string path1, string path2)
        {
            var combined = LibUtils.Strings.Path.PathCombine(path1, path2);
            EnsureInsideBase(path1, combined);
            return combined;

        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath and strips trailing slashes. It accepts the
        /// target only if the target equals the base or begins with the base plus '/'. The added
        /// slash stops a sibling such as /data/rootX from passing as inside /data/root. A null or
        /// empty path resolves as the current directory.
        /// </summary>
        void EnsureInsideBase(string basePath, string fullPath)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd('/');
            var target = Path.GetFullPath(string.IsNullOrEmpty(fullPath) ? "." : fullPath).TrimEnd('/');
            if (target != baseFull && !target.StartsWith(baseFull + "/", StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("Path is outside the file system root.");
            }
        }
        /// <summary>
        /// Builds DriveStats for the drive that holds RootPath. It returns a non-null result or
        /// throws; it only throws when the fallback DirectoryInfo cannot be built either.
        /// </summary>
        DriveStats GetCurrentDriveInfo()
        {
            DriveStats resDriveStats = null;
            try
            {
                DirectoryInfo diRoot;

                diRoot = new DirectoryInfo(RootPath);
                // Among the drives whose root string prefixes RootPath, the longest root wins. For
                // /mnt/a/b, a drive rooted at /mnt/a beats one rooted at /. When none match, a
                // DriveInfo is built from the root of RootPath.
                var drive = System.IO.DriveInfo.GetDrives().
                            Where(a => RootPath.StartsWith(a.RootDirectory.ToString())).OrderByDescending(a => a.RootDirectory.ToString().Length).FirstOrDefault();


                if (drive == null)
                {
                    drive = new System.IO.DriveInfo(diRoot.Root.FullName);
                }

                // Free space prefers AvailableFreeSpace, then TotalFreeSpace. It falls back to
                // long.MaxValue when both are zero or negative, so a drive reporting no space
                // counts as unlimited rather than full.
                resDriveStats = new DriveStats
                {
                    Name = diRoot.Root.FullName,
                    FreeSpace = drive.AvailableFreeSpace > 0 ? drive.AvailableFreeSpace : drive.TotalFreeSpace > 0 ? drive.TotalFreeSpace : long.MaxValue,
                    TotalSize = drive.TotalSize
                };
            }
            catch (Exception)
            {
                    // Any failure while querying drives gives stats with both sizes at
                    // long.MaxValue. If RootPath is null or empty, this DirectoryInfo throws again
                    // and the exception leaves the method.
                    DirectoryInfo diRoot;

                    diRoot = new DirectoryInfo(RootPath);
                    resDriveStats = new DriveStats
                    {
                        Name = diRoot.Root.FullName,
                        FreeSpace = long.MaxValue,
                        TotalSize = long.MaxValue

                    };
            }

            return resDriveStats;
        }
        /// <summary>
        /// Creates the directory and any missing parents, then returns its entry through GetEntry
        /// using the original relative path.
        /// </summary>
        public override Task<FileSystemEntry> CreateDirectory(string path)
        {


            Directory.CreateDirectory(PathCombine(RootPath, path));
            return GetEntry(path);
        }

        /// <summary>
        /// File.Create makes the file or truncates an existing one to zero length. The empty using
        /// block only closes the returned stream before GetEntry reads the file.
        /// </summary>
        public override Task<FileSystemEntry> CreateFile(string path)
        {
            using (var f = File.Create(PathCombine(RootPath, path)))
            {
            }
            return GetEntry(path);
        }

        /// <summary>
        /// Lists the immediate children of a directory under the root as FileSystemEntry objects,
        /// with directories first. Names containing characters invalid for SMB are skipped. The
        /// app's internal-storage permission step is awaited before the disk is read.
        /// </summary>
        public override async Task<List<FileSystemEntry>> ListEntriesInDirectory(string path)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var entries = new List<FileSystemEntry>();

            string fullPath;

            fullPath = PathCombine(RootPath, path);

            await App.AllowPermissionsForInternalStorage();

            var di = new DirectoryInfo(fullPath);


            if (di != null)
            {
                // A path that is not an existing directory makes GetFileSystemInfos throw, and the
                // exception surfaces through the returned task.
                foreach (var fileOrDir in di.GetFileSystemInfos())
                {
                    var name = fileOrDir.Name;
                    if (IsInvalidFileNameForSMB(name))
                        continue;
                    // Each child's path is built under the listed directory and checked by
                    // PathCombine against that directory.
                    var entryFullName = PathCombine(fullPath, name);
                    var entryAtt = fileOrDir.Attributes;
                    var fileIsDirectory = entryAtt.HasFlag(FileAttributes.Directory);
                    var creationDT = fileOrDir.CreationTime;
                    var lastWriteDT = fileOrDir.LastWriteTime;
                    var lastAccessDT = fileOrDir.LastAccessTime;
                    // Directories report length 0. The cast holds because every non-directory item
                    // from GetFileSystemInfos is a FileInfo.
                    var fileLength = (ulong)(fileIsDirectory ? 0 : ((FileInfo)fileOrDir).Length);
                    entries.Add(new FileSystemEntry(entryFullName, name, fileIsDirectory, fileLength, creationDT, lastWriteDT, lastAccessDT,
                           entryAtt.HasFlag(FileAttributes.Hidden), entryAtt.HasFlag(FileAttributes.ReadOnly), entryAtt.HasFlag(FileAttributes.Archive)));

                }
                // Sorting on the bool in descending order puts directories (true) before files.
                // LINQ ordering is stable, so each group keeps the order GetFileSystemInfos
                // returned.
                entries = entries.OrderByDescending(a => a.IsDirectory).ToList();
            }
            sw.Stop();
            MyDebug.WriteLine("######## LIST ENTRIES PERFS : {0}", sw.ElapsedMilliseconds);


            return entries;
        }

        /// <summary>
        /// Deletes a file or a whole directory tree depth-first, clearing ReadOnly on each item
        /// before deleting it. Children go before their parent, so the parent's non-recursive
        /// Delete finds the directory already empty.
        /// </summary>
        public static void DeleteReadOnly(FileSystemInfo fileOrDirSystemInfo)
        {
                var di = fileOrDirSystemInfo as DirectoryInfo;
                if (di != null)
                {
                    foreach (var childFileOrDir in di.GetFileSystemInfos())
                    {
                        childFileOrDir.Attributes = childFileOrDir.Attributes & ~FileAttributes.ReadOnly;
                        DeleteReadOnly(childFileOrDir);
                    }
                }
                fileOrDirSystemInfo.Attributes &= ~FileAttributes.ReadOnly;
                fileOrDirSystemInfo.Delete();
        }

        /// <summary>
        /// Removes a file or directory tree under the root. A named-stream path, or a path that
        /// matches nothing, changes nothing and still returns a completed task. File.Exists is
        /// tested first, so isDir is set only for directories.
        /// </summary>
        public override Task Delete(String path)
        {

            if (!FileUtils.IsNamedStream(path))
            {
                string f;
                bool fileOrDirExists, isDir;
                isDir = false;
                fileOrDirExists = false;

                f = PathCombine(this.RootPath, path);
                if (File.Exists(f))
                {
                    fileOrDirExists = true;
                }
                else if (Directory.Exists(f))
                {
                    fileOrDirExists = true;
                    isDir = true;
                }

                if (fileOrDirExists)
                {
                    if (isDir)
                    {
                        DeleteReadOnly(new DirectoryInfo(f));
                    }
                    else
                    {
                        DeleteReadOnly(new FileInfo(f));
                    }
                }
            }
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Returns null when nothing exists at the path. Hidden, read-only and archive are always
        /// false for real files and directories here, whereas ListEntriesInDirectory reads them
        /// from the attributes.
        /// </summary>
        public FileSystemEntry GetEntrySync(string path)
        {
            FileSystemEntry entry = null;
            // A path that already starts with RootPath is used as is. Any other path is joined to
            // the root.
            string fullPath = path.StartsWith(this.RootPath) ? path : PathCombine(this.RootPath, path);
            // This check matters for the already-rooted branch, which skips PathCombine. A path
            // such as RootPath + "/../x" starts with RootPath yet resolves outside it.
            EnsureInsideBase(this.RootPath, fullPath);

            if (FileUtils.IsNamedStream(path))
            {
                // Picks out the stream part. "file.txt:meta" gives "txt:meta", because \w does not
                // match the dot.
                var match = Regex.Match(path, @"\w*?:\w+");
                var name = match.Success ? match.Value : path;

                // Named streams get a placeholder entry: not a directory, zero length, and marked
                // hidden.
                entry = new FileSystemEntry(
                                 fullPath,
                                 name,
                                 false,
                                 0,
                                 // Let's try to return something meaninful, or at least avoid parsing exceptions on the app side
                                 Extends.First1970,
                                 Extends.First1970,
                                 Extends.First1970,
                                 true, false, false);

            }
            else
            {
                // The directory test comes first, so a path that is a directory is never treated
                // as a file.
                var isDir = Directory.Exists(fullPath);
                var isFile = !isDir && File.Exists(fullPath);

                if (isDir || isFile)
                {
                    var isHidden = false;
                    var isReadonly = false;
                    var isArchived = false;
                    ulong fileLength = 0;
                    string name = null;

                    // Dates default to Extends.First1970 and keep that value if reading the real
                    // time throws.
                    DateTime creationDT = Extends.First1970;
                    DateTime lastWriteDT = Extends.First1970;
                    DateTime lastAccessDT = Extends.First1970;

                    if (isDir)
                    {
                        var di = new DirectoryInfo(fullPath);
                        name = di.Name;
                        // When fullPath is exactly RootPath, its times are not read and stay at
                        // First1970.
                        if (fullPath != this.RootPath)
                        {
                            try
                            {
                                creationDT = di.CreationTime;
                                lastWriteDT = di.LastWriteTime;
                                lastAccessDT = di.LastAccessTime;
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            MyDebug.WriteLine("ROOT-PATH-NO NEED TO GET TIME CREATION");
                        }
                    }
                    else
                    {
                        var fi = new FileInfo(fullPath);
                        fileLength = (ulong)fi.Length;
                        name = fi.Name;
                        try
                        {
                            creationDT = fi.CreationTime;
                            lastWriteDT = fi.LastWriteTime;
                            lastAccessDT = fi.LastAccessTime;
                        }
                        catch (Exception) { }
                    }

                    entry = new FileSystemEntry(
                                     fullPath,
                                     name,
                                     isDir,
                                     fileLength,
                                     creationDT,
                                     lastWriteDT,
                                     lastAccessDT,
                                     isHidden,
                                     isReadonly,
                                     isArchived);
                }
            }

            return entry;
        }
        /// <summary>
        /// Because this method is not async, an exception from GetEntrySync, such as a path outside
        /// the root, is thrown by the call itself rather than stored in the task.
        /// </summary>
        public override Task<FileSystemEntry> GetEntry(string path)
        {

            return Task.FromResult(GetEntrySync(path));

        }


        /// <summary>
        /// Flags a name that contains any of \ / : * ? " &lt; &gt; | or a character the platform
        /// rejects in paths. It builds an escaped character class from that set, rebuilt on every
        /// call. A name such as "a:b" is therefore left out of listings.
        /// </summary>
        bool IsInvalidFileNameForSMB(string pFileName)
        {
            var invalidPathChars = "\\/:*?\"<>|" + new string(Path.GetInvalidPathChars());

            var r = new System.Text.RegularExpressions.Regex(string.Format("[{0}]",
                   System.Text.RegularExpressions.Regex.Escape(invalidPathChars)));

            return r.Match(pFileName).Success;

        }


        /// <summary>
        /// Moves a file or directory within the root. Directory.Move or File.Move is chosen from
        /// the source's attributes, and a missing source does nothing. Both ends pass through
        /// PathCombine, so neither may lie outside the root.
        /// </summary>
        public override Task Move(String source, String destination)
        {

            string fullSource, fullDest;

            fullSource = PathCombine(this.RootPath, source);

            fullDest = PathCombine(this.RootPath, destination);

            if (File.Exists(fullSource) || Directory.Exists(fullSource))
            {
                var fa = File.GetAttributes(fullSource);
                if (fa.HasFlag(FileAttributes.Directory))
                {
                    Directory.Move(fullSource, fullDest);
                }
                else
                {
                    File.Move(fullSource, fullDest);
                }
            }

            return Task.FromResult<object>(null);


        }
        /// <summary>
        /// A named stream gets a new empty MemoryStream, and nothing here stores what is written to
        /// it. Otherwise a FileStream opened with the caller's mode and options applies that mode,
        /// creating or truncating as asked, and raises any open error. It is then closed, and an
        /// AndroidFileStream on the same path with only the access value is returned.
        /// </summary>
        public override Task<Stream> OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
        {
            Stream resStrm = null;
            if (FileUtils.IsNamedStream(path))
            {
                resStrm = new MemoryStream();
            }
            else
            {
                string fullPath;
                fullPath = PathCombine(RootPath, path);
                // ReadWrite is added to the caller's share mode so this open is not refused over
                // other handles to the same file.
                resStrm = new FileStream(fullPath, mode, access, share | FileShare.ReadWrite, 65535, options);

                if (resStrm != null)
                {
                    resStrm.Dispose();
                }

                resStrm = new AndroidFileStream(fullPath, access);

            }

            return Task.FromResult(resStrm);
        }

        /// <summary>
        /// A null flag leaves its attribute unchanged, true sets it and false clears it. Errors are
        /// only logged, including a path outside the root, because PathCombine runs inside the try.
        /// </summary>
        public override Task SetAttributes(string path, bool? isHidden, bool? isReadonly, bool? isArchived)
        {
            if (!FileUtils.IsNamedStream(path))
            {
                try
                {
                    var f = PathCombine(RootPath, path);

                    var fa = File.GetAttributes(f);

                    if (isHidden != null)
                    {
                        if (isHidden.Value == false && fa.HasFlag(FileAttributes.Hidden))
                        {
                            fa &= ~FileAttributes.Hidden;
                        }
                        else if (isHidden.Value)
                        {
                            fa |= FileAttributes.Hidden;
                        }
                    }
                    if (isReadonly != null)
                    {
                        if (isReadonly.Value == false && fa.HasFlag(FileAttributes.ReadOnly))
                        {
                            fa &= ~FileAttributes.ReadOnly;
                        }
                        else if (isReadonly.Value)
                        {
                            fa |= FileAttributes.ReadOnly;
                        }
                    }
                    if (isArchived != null)
                    {
                        if (isArchived.Value == false && fa.HasFlag(FileAttributes.Archive))
                        {
                            fa &= ~FileAttributes.Archive;
                        }
                        else if (isArchived.Value)
                        {
                            fa |= FileAttributes.Archive;
                        }
                    }

                    // All three changes are written back in a single File.SetAttributes call.
                    File.SetAttributes(f, fa);



                }
                catch (Exception e)
                {
                    MyDebug.WriteLine(e);
                }
            }

            return Task.FromResult<object>(null);

        }

        /// <summary>
        /// Applies each valid timestamp in its own try, so one failure does not stop the others,
        /// and it logs rather than throws. Null or pre-1970 values are skipped. For directories
        /// changeTime is not used. An IOException on the last-write time triggers a retry of all
        /// dates through a RootFileSystem at "/", given the already combined absolute path.
        /// </summary>
        public override async Task SetDates(string path, DateTime? creationDT, DateTime? lastWriteDT, DateTime? lastAccessDT, DateTime? changeTime)
        {
            if (!FileUtils.IsNamedStream(path))
            {
                try
                {
                    var f = PathCombine(RootPath, path);

                    if (File.Exists(f) || Directory.Exists(f))
                    {
                        var fa = File.GetAttributes(f);
                        if (fa.HasFlag(FileAttributes.Directory))
                        {
                            if (IsValidDate(creationDT))
                            {
                                try
                                {
                                    Directory.SetCreationTime(f, creationDT.Value);
                                }
                                catch (Exception e)
                                {
                                    MyDebug.WriteLine("EX-acdssCere:{0},SetCreationTime:{1}", e, creationDT);
                                }
                            }


                            if (IsValidDate(lastWriteDT))
                            {

                                // Only an IOException is kept for the retry below. Other failures
                                // are logged and end this step.
                                bool error = false;
                                object obj = null;
                                try
                                {
                                    Directory.SetLastWriteTime(f, lastWriteDT.Value);
                                }
                                catch (System.IO.IOException exM)
                                {
                                    obj = exM;
                                    error = true;
                                }
                                catch (Exception e)
                                {
                                    MyDebug.WriteLine("EX-acdssereV:{0},SetLastWriteTime:{1}", e, lastWriteDT);
                                }

                                if (error == true)
                                {  //2nd hope
                                    var exM = (System.IO.IOException)obj;
                                    MyDebug.WriteLine("EX-ac2dcssere:{0},SetLastWriteTime:{1}", exM, lastWriteDT);
                                    try
                                    {
                                        // The retry resends all four dates, including ones already
                                        // applied above. The RootFileSystem is disposed once it
                                        // finishes.
                                        using (var rfsRoot = new RootFileSystem("/"))
                                        {
                                            await rfsRoot.SetDates(f, creationDT, lastWriteDT, lastAccessDT, changeTime);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        MyDebug.WriteLine("EX-Dvbgfbgf54:{0}", e);
                                    }
                                }


                            }

                            if (IsValidDate(lastAccessDT))
                            {

                                try
                                {
                                    Directory.SetLastAccessTime(f, lastAccessDT.Value);
                                }
                                catch (Exception e)
                                {
                                    MyDebug.WriteLine("EX-acdssereWC:{0},SetLastAccessTime:{1}", e, lastAccessDT);
                                }
                            }
                        }
                        else
                        {
                            if (IsValidDate(creationDT))
                            {
                                try
                                {
                                    File.SetCreationTime(f, creationDT.Value);
                                }
                                catch (Exception e)
                                {
                                    MyDebug.WriteLine("EX-acdssere:{0},SetCreationTime:{1}", e, creationDT);
                                }
                            }
                            else if (IsValidDate(changeTime))
                            {
                                try
                                {
                                    File.SetCreationTime(f, changeTime.Value);
                                }
                                catch (Exception e)
                                {
                                    MyDebug.WriteLine("EX-acdcssere:{0},SetCreationTime:{1}", e, changeTime);
                                }
                            }


                            if (IsValidDate(lastWriteDT))
                            {

                                bool error = false;
                                object obj = null;
                                try
                                {
                                    File.SetLastWriteTime(f, lastWriteDT.Value);
                                }
                                catch (System.IO.IOException exM)
                                {
                                    obj = exM;
                                    error = true;
                                }
                                catch (Exception e)
                                {
                                    MyDebug.WriteLine("EX-ac2dcssere:{0},SetLastWriteTime:{1}", e, lastWriteDT);
                                }

                                if (error == true)
                                {  //2nd hope
                                    var exM = (System.IO.IOException)obj;
                                    MyDebug.WriteLine("EX-ac2dcssere:{0},SetLastWriteTime:{1}", exM, lastWriteDT);
                                    try
                                    {
                                        // Same retry as for directories: all dates are resent
                                        // through a RootFileSystem at "/" after an IOException on
                                        // the last-write time.
                                        using (var rfsRoot = new RootFileSystem("/"))
                                        {
                                            await rfsRoot.SetDates(f, creationDT, lastWriteDT, lastAccessDT, changeTime);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        MyDebug.WriteLine("EX-Dvbgfbgf54:{0}", e);
                                    }
                                }

                            }
                            if (IsValidDate(lastAccessDT))
                            {
                                try
                                {
                                    File.SetLastAccessTime(f, lastAccessDT.Value);
                                }
                                catch (Exception e)
                                {
                                    MyDebug.WriteLine("EX-aWdcssere:{0},SetLastAccessTime:{1}", e, lastAccessDT);
                                }
                            }
                        }




                    }
                }
                catch (Exception e)
                {
                    MyDebug.WriteLine(e);
                }
            }


        }

        /// <summary>
        /// Rejects null and any date before Extends.First1970, so DateTime.MinValue, for example,
        /// is never applied.
        /// </summary>
        bool IsValidDate(DateTime? pDate)
        {

            return pDate != null && pDate >= Extends.First1970;

        }
    }
}
