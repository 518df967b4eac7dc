/*
 * Tests that the file systems a sharing can get behave alike through IFileSystem. Each test boots
 * a phone whose Start callback seeds the device folder before boot, runs the file-system calls
 * inside vPhone.Ui, and checks results both through the interface and on the device folder with
 * System.IO. FileSystemOf builds a non-sandbox Sharing and returns whatever NativeObject
 * LoadNativeObject produced, so the path alone decides which implementation is tested. ReadAll,
 * WriteAll and ReadEnd turn OpenFile streams into UTF-8 text so the assertions compare plain
 * strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LibUtils;
using Qualenix.FileEntries;
using Qualenix.Models;
using Xunit;

namespace Qualenix.Tests
{
    /// <summary>
    /// The phone's own file systems as the sharings use them: StorageFileSystem (a folder), StorageAccessFrameworkSystem
    /// (a content:// tree) and DCIMFileSystemAndroid.
    /// </summary>
    public class FileSystemTests
    {
        /// <summary>
        /// Copies the whole stream into memory before decoding, so a multi-byte UTF-8 character
        /// split across reads is still decoded as one.
        /// </summary>
        static async Task<string> ReadAll(IFileSystem pFileSystem, string pPath)
        {
            using (var vStream = await pFileSystem.OpenFile(pPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None))
            using (var vCopy = new MemoryStream())
            {
                await vStream.CopyToAsync(vCopy);
                return Encoding.UTF8.GetString(vCopy.ToArray());
            }
        }

        /// <summary>
        /// OpenOrCreate asks for an existing file to be opened as it is, not truncated, so the text
        /// is written from position zero over whatever is there; the tests call this right after
        /// CreateFile, on an empty file.
        /// </summary>
        static async Task WriteAll(IFileSystem pFileSystem, string pPath, string pText)
        {
            using (var vStream = await pFileSystem.OpenFile(pPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None))
            {
                var vBytes = Encoding.UTF8.GetBytes(pText);
                await vStream.WriteAsync(vBytes, 0, vBytes.Length);
            }
        }

        /// <summary>The last pCount bytes of the open stream, read after a seek from its end.</summary>
        static string ReadEnd(Stream pStream, int pCount)
        {
            // A negative offset from the end: for "hello" and pCount 2 it lands on offset 3, so
            // the read gives "lo".
            pStream.Seek(-pCount, SeekOrigin.End);
            var vBytes = new byte[pCount];
            // Read may return fewer bytes than asked, so only the count it returns is decoded.
            return Encoding.UTF8.GetString(vBytes, 0, pStream.Read(vBytes, 0, pCount));
        }

        /// <summary>The file system a sharing of pPath gets (a content:// URI or a folder).</summary>
        static async Task<IFileSystem> FileSystemOf(string pPath)
        {
            // The name and flags are fixed; only pPath varies between callers, and
            // LoadNativeObject picks the file system from it.
            var vSharing = new Sharing("S", "", true, true) { IsSandbox = false, Path = pPath };
            await vSharing.LoadNativeObject();
            // The cast throws InvalidCastException if the sharing's native object is not an
            // IFileSystem.
            return (IFileSystem)vSharing.NativeObject;
        }

        /// <summary>
        /// The date has no fractional seconds, so file systems that keep whole-second times still
        /// compare equal; its kind is Local, and the SAF test converts the entry's time with
        /// ToLocalTime before comparing.
        /// </summary>
        static readonly DateTime sDate = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Local);

        [Fact]
        public async Task StorageFileSystem_CreatesListsMovesDeletes_KeepsDatesAndAttributes()
        {
            // The callback runs before boot, so sdcard/Share already exists when the sharing is
            // loaded.
            using (var vPhone = await Phone.Start(d => Directory.CreateDirectory(Path.Combine(d, "sdcard/Share"))))
            {
                string vRoot = Path.Combine(vPhone.Device, "sdcard/Share");
                await vPhone.Ui(async () =>
                {
                    var vFS = await FileSystemOf(vRoot);
                    // A plain existing folder is expected to give a StorageFileSystem.
                    Assert.IsType<StorageFileSystem>(vFS);
                    Assert.True((await vFS.CreateDirectory("D")).IsDirectory);
                    await vFS.CreateFile("D/f.txt");
                    await WriteAll(vFS, "D/f.txt", "hello");
                    Assert.Equal("hello", await ReadAll(vFS, "D/f.txt"));
                    using (var vStream = await vFS.OpenFile("D/f.txt", FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None))
                    {
                        // Checks that the stream can seek from its end, not only read
                        // sequentially.
                        Assert.Equal("lo", ReadEnd(vStream, 2));
                    }

                    // All three date arguments get sDate, so whichever of them LastWriteTime
                    // reflects, it should equal sDate.
                    await vFS.SetDates("D/f.txt", sDate, sDate, sDate, null);
                    await vFS.SetAttributes("D/f.txt", null, true, null);
                    var vEntry = (await vFS.ListEntriesInDirectory("D")).Single();
                    // One tuple compare checks name, size 5 (the bytes of "hello"), date and
                    // read-only flag together, so a failure shows all four values.
                    Assert.Equal(("f.txt", 5UL, sDate, true), (vEntry.Name, vEntry.Size, vEntry.LastWriteTime, vEntry.IsReadonly));

                    await vFS.Move("D/f.txt", "D/g.txt");
                    Assert.Equal("g.txt", (await vFS.GetEntry("D/g.txt")).Name);
                    // A path that is gone gives null rather than an exception.
                    Assert.Null(await vFS.GetEntry("D/f.txt"));
                    // D still holds g.txt here; the check on the real folder shows the delete
                    // removes a non-empty directory.
                    await vFS.Delete("D");
                    Assert.False(Directory.Exists(Path.Combine(vRoot, "D")));
                });
            }
        }

        [Fact]
        public async Task StorageAccessFrameworkSystem_CreatesListsMovesDeletes_ThroughItsTree()
        {
            // Tree/Other exists ahead of time so a move into another folder can be tried.
            using (var vPhone = await Phone.Start(d => Directory.CreateDirectory(Path.Combine(d, "sdcard/Tree/Other"))))
            {
                string vRoot = Path.Combine(vPhone.Device, "sdcard/Tree");
                await vPhone.Ui(async () =>
                {
                    // The tree URI points at sdcard/Tree, the folder seeded above, as the on-disk
                    // checks below confirm.
                    var vFS = await FileSystemOf("content://com.android.externalstorage.documents/tree/primary%3ATree");
                    Assert.Equal(FileSystemName.StorageAccessFramework, await vFS.Name());
                    Assert.True((await vFS.CreateDirectory("D")).IsDirectory);
                    await vFS.CreateFile("D/f.txt");
                    await WriteAll(vFS, "D/f.txt", "hello");
                    Assert.Equal("hello", await ReadAll(vFS, "D/f.txt"));
                    // The time is set on the device file directly, since this test does not call
                    // SetDates on the SAF system.
                    File.SetLastWriteTime(Path.Combine(vRoot, "D/f.txt"), sDate);
                    var vEntry = (await vFS.ListEntriesInDirectory("D")).Single();
                    // The entry's time is converted to local time before the compare; IsReadonly
                    // is expected false.
                    Assert.Equal(("f.txt", 5UL, sDate, false), (vEntry.Name, vEntry.Size, vEntry.LastWriteTime.ToLocalTime(), vEntry.IsReadonly));

                    // A file's URI stands for its path; a move in its folder renames, one to another folder copies.
                    Assert.Equal("hello", await ReadAll(vFS, vEntry.FullName));
                    // A move within D, which per the note above is a rename.
                    await vFS.Move("D/f.txt", "D/g.txt");
                    // A move to another folder, checked on disk at Other/g.txt.
                    await vFS.Move("D/g.txt", "Other/g.txt");
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(vRoot, "Other/g.txt")));
                    // After the copy to Other, the file must be gone from D.
                    Assert.Null(await vFS.GetEntry("D/g.txt"));
                    // Delete gets the folder's URI from GetEntry rather than a relative path,
                    // exercising the URI form.
                    await vFS.Delete((await vFS.GetEntry("D")).FullName);
                    Assert.False(Directory.Exists(Path.Combine(vRoot, "D")));
                });
            }
        }

        [Fact]
        public async Task StorageAccessFrameworkSystem_OpenModes_SharedOpening_Seeks_SetLength()
        {
            // Seeds f.txt with "hello world" (11 bytes) so that truncation by Create can be seen.
            using (var vPhone = await Phone.Start(d => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(d, "sdcard/Tree")).FullName, "f.txt"), "hello world")))
            {
                string vFile = Path.Combine(vPhone.Device, "sdcard/Tree/f.txt");
                await vPhone.Ui(async () =>
                {
                    var vFS = await FileSystemOf("content://com.android.externalstorage.documents/tree/primary%3ATree");
                    // Create must truncate: without it, writing 5 bytes would leave the file still
                    // reading "hello world".
                    using (var vStream = await vFS.OpenFile("f.txt", FileMode.Create, FileAccess.Write, FileShare.None, FileOptions.None))
                    {
                        await vStream.WriteAsync(Encoding.UTF8.GetBytes("hello"), 0, 5);
                    }
                    Assert.Equal("hello", File.ReadAllText(vFile));

                    // A second opening shares the open stream and leaves the file as it is.
                    using (var vFirst = await vFS.OpenFile("f.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None))
                    using (var vSecond = await vFS.OpenFile("f.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None))
                    {
                        // The second stream reads the last 3 bytes of "hello": two ReadWrite
                        // openings coexist and neither changed the file.
                        Assert.Equal("llo", ReadEnd(vSecond, 3));
                    }
                    using (var vStream = await vFS.OpenFile("f.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.None, FileOptions.None))
                    {
                        // Seeking to 5, the current length, and writing there appends: "hello"
                        // becomes "hello!".
                        vStream.Seek(5, SeekOrigin.Begin);
                        vStream.Write(Encoding.UTF8.GetBytes("!"), 0, 1);
                    }
                    Assert.Equal("hello!", File.ReadAllText(vFile));
                    using (var vStream = await vFS.OpenFile("f.txt", FileMode.Open, FileAccess.Write, FileShare.None, FileOptions.None))
                    {
                        // SetLength works on a write-only stream and shrinks "hello!" to "he".
                        vStream.SetLength(2);
                    }
                    Assert.Equal("he", File.ReadAllText(vFile));

                    // CreateNew on a name that does not exist yet must create the file, checked on
                    // disk below.
                    using (var vStream = await vFS.OpenFile("n.txt", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOptions.None))
                    {
                        Assert.NotNull(vStream);
                    }
                    Assert.True(File.Exists(Path.Combine(vPhone.Device, "sdcard/Tree/n.txt")));
                });
            }
        }

        [Fact]
        public async Task StorageFileSystem_SizeIsThatOfTheDeepestMountHoldingItsRoot()
        {
            // Uses the drives of the machine running the tests; no phone is booted.
            var vDrives = DriveInfo.GetDrives();
            // Only drives whose name appears once, that are ready and report a nonzero size are
            // checked, so a repeated mount name or a zero-size file system cannot make the
            // expected value ambiguous.
            foreach (var vDrive in vDrives.Where(a => vDrives.Count(b => b.Name == a.Name) == 1 && a.IsReady && a.TotalSize > 0))
            {
                // A drive's root is its own deepest mount, so Size must equal that drive's
                // TotalSize.
                Assert.Equal(vDrive.TotalSize, await new StorageFileSystem(vDrive.RootDirectory.FullName).Size());
            }
        }

        [Fact]
        public async Task RootFileSystem_CreatesListsMovesDeletes_KeepsDatesAndAttributes()
        {
            using (var vPhone = await Phone.Start(d => Directory.CreateDirectory(Path.Combine(d, "sdcard/Locked"))))
            {
                string vRoot = Path.Combine(vPhone.Device, "sdcard/Locked");
                // The folder's Unix mode is changed before the UI work; with it, the sharing is
                // expected to be a RootFileSystem rather than a StorageFileSystem.
                File.SetUnixFileMode(vRoot, (UnixFileMode)0x16D);
                await vPhone.Ui(async () =>
                {
                    var vFS = await FileSystemOf(vRoot);
                    Assert.IsType<RootFileSystem>(vFS);
                    Assert.True((await vFS.CreateDirectory("D")).IsDirectory);
                    await vFS.CreateFile("D/f.txt");
                    await WriteAll(vFS, "D/f.txt", "hello");
                    Assert.Equal("hello", await ReadAll(vFS, "D/f.txt"));

                    // The first date argument is left null, unlike the StorageFileSystem test;
                    // LastWriteTime is still expected to be sDate.
                    await vFS.SetDates("D/f.txt", null, sDate, sDate, null);
                    await vFS.SetAttributes("D/f.txt", null, true, null);
                    var vEntry = (await vFS.ListEntriesInDirectory("D")).Single();
                    // IsReadonly is not compared on the entry here; the read-only bit is checked
                    // on the real file below instead.
                    Assert.Equal(("f.txt", 5UL, sDate), (vEntry.Name, vEntry.Size, vEntry.LastWriteTime));
                    Assert.True(new FileInfo(Path.Combine(vRoot, "D/f.txt")).IsReadOnly);

                    await vFS.Move("D/f.txt", "D/g.txt");
                    // Moving a path that no longer exists surfaces Java's FileNotFoundException,
                    // not the .NET one.
                    await Assert.ThrowsAsync<Java.IO.FileNotFoundException>(() => vFS.Move("D/f.txt", "D/h.txt"));
                    Assert.Equal("g.txt", (await vFS.GetEntry("D/g.txt")).Name);
                    Assert.Null(await vFS.GetEntry("D/f.txt"));
                    await vFS.Delete("D");
                    Assert.False(Directory.Exists(Path.Combine(vRoot, "D")));
                });
            }
        }

        [Fact]
        public async Task StorageFileSystem_NamedStreamsStandAlone_PathsOutsideTheRootAreRefused()
        {
            using (var vPhone = await Phone.Start(d => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(d, "sdcard/Share")).FullName, "a.txt"), "A")))
            {
                await vPhone.Ui(async () =>
                {
                    var vFS = new StorageFileSystem(Path.Combine(vPhone.Device, "sdcard/Share"));
                    // A name with a ":Zone" suffix is looked up as a named stream of a.txt and is
                    // expected as an empty, hidden, non-directory entry.
                    var vStream = await vFS.GetEntry("a.txt:Zone");
                    Assert.Equal((false, 0UL, true), (vStream.IsDirectory, vStream.Size, vStream.IsHidden));
                    // Opening it gives a MemoryStream, not a stream on the phone's storage.
                    Assert.IsType<MemoryStream>(await vFS.OpenFile("a.txt:Zone", FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None));
                    await vFS.Delete("a.txt:Zone");
                    // Deleting the named stream must leave a.txt and its content as they were.
                    Assert.Equal("A", await ReadAll(vFS, "a.txt"));
                    // A path that climbs above the root with ../ is refused with
                    // UnauthorizedAccessException.
                    await Assert.ThrowsAsync<UnauthorizedAccessException>(() => vFS.ListEntriesInDirectory("../"));
                });
            }
        }

        [Fact]
        public async Task DCIMFileSystem_ListsThePublicCameraFolder()
        {
            using (var vPhone = await Phone.Start(d => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(d, "sdcard/DCIM/Camera")).FullName, "p.jpg"), "P")))
            {
                string[] vNames = null;
                // The names are collected inside Ui and asserted after it; listing Camera is
                // expected to find the file seeded under sdcard/DCIM/Camera.
                await vPhone.Ui(async () => vNames = (await new DCIMFileSystemAndroid().ListEntriesInDirectory("Camera")).Select(a => a.Name).ToArray());
                Assert.Equal(new[] { "p.jpg" }, vNames);
            }
        }
    }
}
