/*
 * Unit tests for LibUtils helpers that need no phone: path joining and URL splitting, MIME type
 * lookup in both directions, the awaitable lock and event, subnet address ranges, running async
 * code synchronously, and the log file writer. Each test builds its object directly and checks it
 * with Xunit assertions. The timing tests use short delays of 50 to 100 ms and bounded waits, so a
 * hang fails the test instead of blocking it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibUtils;
using LibUtils.Media;
using LibUtils.Threading;
using LibUtils.Utils;
using Xunit;

namespace Qualenix.Tests
{
    public class LibUtilsTests
    {
        [Theory]
        [InlineData("/sdcard/Share", "Docs/a.txt", "/sdcard/Share/Docs/a.txt")]
        [InlineData("/sdcard/Share", "/Docs", "/sdcard/Share/Docs")]
        [InlineData("/sdcard/Share", "\\Docs\\a.txt", "/sdcard/Share/Docs/a.txt")]
        [InlineData("/sdcard/Share", "/sdcard/Share/Docs", "/sdcard/Share/Docs")]
        [InlineData(null, "Docs", "Docs")]
        public void PathCombine_JoinsARelativeOrRootedPathUnderTheRoot(string root, string path, string expected)
        {
            // Rooted paths, backslashes and a path already under the root all come out as one
            // forward-slash path under the root; a null root leaves the path unchanged.
            Assert.Equal(expected, LibUtils.Strings.Path.PathCombine(root, path));
        }

        [Fact]
        public void Path_SplitsAnUrlIntoFolderAndFile()
        {
            // The folder part keeps its trailing slash, so the two results concatenate back to the
            // input URL.
            Assert.Equal("content://tree/primary%3ABackup/", LibUtils.Strings.Path.GetUrlWithoutFile("content://tree/primary%3ABackup/settings.json"));
            Assert.Equal("settings.json", LibUtils.Strings.Path.GetFileFromUrl("content://tree/primary%3ABackup/settings.json"));
        }

        [Theory]
        [InlineData("Movie.MP4", "video/mp4")]
        [InlineData("/x/notes.txt", "text/plain")]
        [InlineData("photo.jpeg", "image/jpeg")]
        [InlineData("archive.unknownext", MIMETypes.DefaultContentType)]
        [InlineData("noextension", MIMETypes.DefaultContentType)]
        public void MIMETypes_ContentTypeFollowsTheExtension(string name, string expected)
        {
            // Case is ignored ("MP4" maps like "mp4"), a leading folder is ignored, and an unknown
            // or missing extension falls back to DefaultContentType.
            Assert.Equal(expected, MIMETypes.GetContentType(name));
        }

        [Fact]
        public void MIMETypes_ExtensionOfAContentType()
        {
            Assert.Equal("mp4", MIMETypes.GetExtension("video/mp4"));
            // A content type with no known extension maps to "bin".
            Assert.Equal("bin", MIMETypes.GetExtension("application/x-nothing"));
        }

        [Fact]
        public async Task AsyncLock_SecondTakerWaitsUntilTheFirstReleases()
        {
            var vLock = new AsyncLock();
            var vFirst = await vLock.LockAsync();
            var vSecond = vLock.LockAsync();
            // The delay gives a wrongly granted second take time to complete; it must still be
            // pending.
            await Task.Delay(50);
            Assert.False(vSecond.IsCompleted);
            Assert.False(vLock.IsAvailable);
            // Releasing the first holder hands the lock to the waiter; the 5-second bound on
            // WaitAsync makes a missed hand-over fail instead of hang.
            vFirst.Dispose();
            using (await vSecond.WaitAsync(TimeSpan.FromSeconds(5)))
            {
                Assert.False(vLock.IsAvailable);
            }
            // The lock is free again only once the second holder is disposed too.
            Assert.True(vLock.IsAvailable);
        }

        [Fact]
        public async Task AsyncLock_ATakerCancelledBeforeOrWhileWaitingGetsNoLock()
        {
            var vLock = new AsyncLock();
            var vFirst = await vLock.LockAsync();
            var vCancel = new CancellationTokenSource();
            var vWaiting = vLock.LockAsync(null, vCancel.Token);
            vCancel.Cancel();
            // Cancelling while waiting faults the pending take; ThrowsAnyAsync also accepts the
            // derived TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => vWaiting);
            // A token that is already cancelled fails a new take at once.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => vLock.LockAsync(null, vCancel.Token));
            vFirst.Dispose();
            // After the only real holder releases, no cancelled taker is left holding the lock.
            Assert.True(vLock.IsAvailable);
        }

        [Fact]
        public async Task EventWaitHandleAsync_WakesOnSetAndTimesOutOtherwise()
        {
            var vEvent = new EventWaitHandleAsync(false, System.Threading.EventResetMode.ManualReset);
            // An unset manual-reset event makes a 50 ms wait time out with false.
            Assert.False(await vEvent.WaitAsync(50));
            var vWait = vEvent.WaitAsync(TimeSpan.FromSeconds(5));
            vEvent.Set();
            // Setting the event after the wait has begun releases it with true.
            Assert.True(await vWait);
        }

        [Fact]
        public async Task EventWaitHandleAsync_AutoResetLetsOneWaitThroughPerSet_ManualResetStaysSet()
        {
            var vAuto = new EventWaitHandleAsync(true, System.Threading.EventResetMode.AutoReset);
            // An auto-reset event that starts set lets one wait through and resets, so the next
            // wait times out.
            Assert.True(await vAuto.WaitAsync(50));
            Assert.False(await vAuto.WaitAsync(50));
            vAuto.Set();
            // WaitOne and WaitAsync consume the same signal: after one Set, WaitOne takes it and
            // the next WaitAsync times out.
            Assert.True(vAuto.WaitOne(50));
            Assert.False(await vAuto.WaitAsync(50));
            var vManual = new EventWaitHandleAsync(true, System.Threading.EventResetMode.ManualReset);
            // A manual-reset event stays set through any number of sync and async waits.
            Assert.True(vManual.WaitOne(50));
            Assert.True(await vManual.WaitAsync(50));
            Assert.True(vManual.WaitOne(50));
        }

        [Fact]
        public void SubnetUtils_ChecksADottedAddress_ListsARangeEndingAt127_255_255_255()
        {
            var vSubnet = new SubnetUtils("192.168.1.7/24");
            Assert.True(vSubnet.isInRange("192.168.1.10"));
            Assert.False(vSubnet.isInRange("192.168.2.10"));
            var vTop = new SubnetUtils("127.255.255.0/24");
            // The inclusive count takes in the network and broadcast addresses, giving 256
            // addresses for a /24 instead of 254.
            vTop.setInclusiveHostCount(true);
            string[] vAll = vTop.getAllAddresses();
            Assert.Equal(256, vAll.Length);
            // Index 255, the last of the 256, is the block's broadcast address.
            Assert.Equal("127.255.255.255", vAll[255]);
        }

        [Fact]
        public void TaskEx_RunSync_WaitsForTheAsyncWorkAndPassesItsResultOrException()
        {
            bool vDone = false;
            // RunSync blocks until the delayed lambda has finished, so vDone is already true when
            // it returns.
            TaskEx.RunSync(async () => { await Task.Delay(100); vDone = true; });
            Assert.True(vDone);
            Assert.Equal(2, TaskEx.RunSync(async () => { await Task.Delay(100); return 2; }));
            // An exception thrown after the first await reaches the caller wrapped in
            // AggregateException.
            Assert.Throws<AggregateException>(() => { TaskEx.RunSync(async () => { await Task.Yield(); throw new InvalidOperationException(); }); });
        }

        [Fact]
        public void LogWriter_WritesEachEntryToItsFile()
        {
            // A fresh temp folder for each run, deleted at the end.
            string vDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var vWriter = new LogWriter(vDir);
            vWriter.OnLogEntryAdded(this, new LogEntry(DateTime.Now, Severity.Warning, "SMB2", "Login failed"));
            // The log file is closed before reading, so its content is written out and the file
            // can be opened again.
            vWriter.CloseLogFile();
            string vText = File.ReadAllText(vWriter.LogFilePath);
            // An entry shows its source in brackets before the message, and its severity by name.
            Assert.Contains("[SMB2] Login failed", vText);
            Assert.Contains("Warning", vText);
            Directory.Delete(vDir, true);
        }
    }
}
