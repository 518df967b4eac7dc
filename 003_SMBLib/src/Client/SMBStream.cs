/*
 * Presents one open SMB file as a seekable Stream, and each blocking member simply waits on its
 * async version. Every call to the server goes through mStore.RunLocked with the file handle. The
 * stream keeps its own file offset in mPosition; while batch writing is on, written bytes wait in
 * mPending just past that offset. For that reason, reads, length queries, resizing and position
 * changes first flush mPending, so the server sees the bytes in the order they were written.
 * Closing flushes, closes the handle, stops HttpStreamServer and then disconnects the store and
 * client if the stream owns them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibUtils;
using SMBLib.DPWS;
using SMBLibrary;

namespace SMBLib.Client
{
    /// <summary>
    /// A file opened by SMBClient.OpenFileStream. Reads and writes go in pieces of at most the server's sizes; while
    /// SMBClient.IsBatchWriting is set, writes are gathered up to MaxWriteSize before they are sent. While SMBClient.IsLairt
    /// is set, data moves at SlowSpeed's rate.
    /// </summary>
    public class SMBStream : Stream
    {
        /// <summary>
        /// Only disconnected on close when mOwnsClient is set; the same rule applies to mStore
        /// through mOwnsStore.
        /// </summary>
        internal SMBClient mClient;
        readonly bool mOwnsClient;
        readonly SMBFileStore mStore;
        readonly bool mOwnsStore;
        readonly bool mCanWrite;
        /// <summary>
        /// Set to null by CloseAsync, which turns CanRead, CanSeek and CanWrite false and makes a
        /// second close return at once.
        /// </summary>
        object mHandle;
        /// <summary>
        /// Offset in the file where the next read or SendAsync starts; gathered bytes in mPending
        /// belong right after it.
        /// </summary>
        long mPosition;
        readonly MemoryStream mPending = new MemoryStream();

        /// <summary>
        /// The server that serves this stream; it stops when the stream is closed.
        /// </summary>
        public HttpStreamServer HttpStreamServer { get; set; }

        internal SMBStream(SMBClient pClient, bool pOwnsClient, SMBFileStore pStore, bool pOwnsStore, object pHandle, bool pCanWrite)
        {
            mClient = pClient;
            mOwnsClient = pOwnsClient;
            mStore = pStore;
            mOwnsStore = pOwnsStore;
            mHandle = pHandle;
            mCanWrite = pCanWrite;
        }

        public override bool CanRead { get { return mHandle != null; } }
        public override bool CanSeek { get { return mHandle != null; } }
        public override bool CanWrite { get { return mHandle != null && mCanWrite; } }

        public override long Length
        {
            // Blocks until pending bytes are written, then asks the server for the size.
            get { return GetLengthAsync().GetAwaiter().GetResult(); }
        }

        public override long Position
        {
            // Counts gathered bytes too: with mPosition 1000 and 300 bytes pending this is 1300.
            // The setter flushes first so those bytes land at 1000 before the offset moves.
            get { return mPosition + mPending.Length; }
            set { Flush(); mPosition = value; }
        }

        public async Task<long> GetLengthAsync()
        {
            await FlushAsync().ConfigureAwait(false);
            return await mStore.RunLocked(s =>
            {
                FileInformation vInfo;
                // EndOfFile in FileStandardInformation is the file size the server reports.
                SMBClient.Check(s.GetFileInformation(out vInfo, mHandle, FileInformationClass.FileStandardInformation));
                return ((FileStandardInformation)vInfo).EndOfFile;
            }).ConfigureAwait(false);
        }

        public async Task SetLengthAsync(long pValue)
        {
            // Pending bytes are written before resizing, so a later flush cannot grow the file
            // again past the new end.
            await FlushAsync().ConfigureAwait(false);
            FileEndOfFileInformation vInfo = new FileEndOfFileInformation();
            vInfo.EndOfFile = pValue;
            await mStore.RunLocked(s => { SMBClient.Check(s.SetFileInformation(mHandle, vInfo)); return true; }).ConfigureAwait(false);
        }

        public override void SetLength(long value)
        {
            SetLengthAsync(value).GetAwaiter().GetResult();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // The getter runs before the setter flushes, so Current stays right: mPosition 1000,
            // 300 pending, offset 50 gives 1350; the flush writes at 1000, then mPosition becomes
            // 1350. End reads Length, which also flushes.
            Position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? Position + offset : Length + offset;
            return Position;
        }

        /// <summary>
        /// The most one request moves: the server's limit, or one second's worth while IsLairt is set.
        /// </summary>
        static int MaxChunk(uint pServerMax)
        {
            // With IsLairt set, one request carries no more than SlowSpeed.BYTES_PER_SECOND bytes.
            return SMBClient.IsLairt ? Math.Min((int)pServerMax, SlowSpeed.BYTES_PER_SECOND) : (int)pServerMax;
        }

        static async Task Throttle(int pBytes, Stopwatch pWatch)
        {
            if (SMBClient.IsLairt)
            {
                // Waits only for the part of SlowSpeed's delay that the request itself has not
                // already used up; a transfer that took longer causes no wait.
                TimeSpan vRest = SlowSpeed.DelayFor(pBytes) - pWatch.Elapsed;
                if (vRest > TimeSpan.Zero)
                {
                    await Task.Delay(vRest).ConfigureAwait(false);
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await FlushAsync(cancellationToken).ConfigureAwait(false);
            // One call moves at most one chunk, so it can return fewer than count bytes and
            // callers must loop; a count of 0 returns 0 without calling the server.
            int vCount = Math.Min(count, MaxChunk(mStore.mStore.MaxReadSize));
            if (vCount <= 0)
            {
                return 0;
            }
            long vPosition = mPosition;
            Stopwatch vWatch = Stopwatch.StartNew();
            byte[] vData = await mStore.RunLocked(s =>
            {
                byte[] vRead;
                SMBLibrary.NTStatus vStatus = s.ReadFile(out vRead, mHandle, vPosition, vCount);
                // End of file is reported as 0 bytes read, the Stream signal for the end of data.
                if (vStatus == SMBLibrary.NTStatus.STATUS_END_OF_FILE)
                {
                    return new byte[0];
                }
                SMBClient.Check(vStatus);
                return vRead;
            }).ConfigureAwait(false);
            Array.Copy(vData, 0, buffer, offset, vData.Length);
            // Advances by the bytes the server actually returned, which may be fewer than asked
            // for.
            mPosition = vPosition + vData.Length;
            await Throttle(vData.Length, vWatch).ConfigureAwait(false);
            return vData.Length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Without batching, gathered bytes are flushed first so they reach the file ahead of
            // these.
            if (!SMBClient.IsBatchWriting)
            {
                await FlushAsync(cancellationToken).ConfigureAwait(false);
                await SendAsync(buffer, offset, count).ConfigureAwait(false);
                return;
            }
            mPending.Write(buffer, offset, count);
            int vMax = MaxChunk(mStore.mStore.MaxWriteSize);
            if (mPending.Length >= vMax)
            {
                byte[] vData = mPending.ToArray();
                // Only whole chunks are sent: with vMax 65536 and 150000 pending, 131072 bytes go
                // out and the last 18928 stay gathered.
                int vFull = vData.Length / vMax * vMax;
                mPending.SetLength(0);
                mPending.Write(vData, vFull, vData.Length - vFull);
                await SendAsync(vData, 0, vFull).ConfigureAwait(false);
            }
        }

        public override void Flush()
        {
            FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task FlushAsync(CancellationToken cancellationToken)
        {
            if (mPending.Length > 0)
            {
                byte[] vData = mPending.ToArray();
                mPending.SetLength(0);
                await SendAsync(vData, 0, vData.Length).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes the bytes at mPosition, in pieces the server takes.
        /// </summary>
        async Task SendAsync(byte[] pBuffer, int pOffset, int pCount)
        {
            // The server may take fewer bytes than offered; the loop sends the rest from the new
            // offset until pCount reaches 0.
            int vMax = MaxChunk(mStore.mStore.MaxWriteSize);
            while (pCount > 0)
            {
                byte[] vData = new byte[Math.Min(pCount, vMax)];
                Array.Copy(pBuffer, pOffset, vData, 0, vData.Length);
                long vPosition = mPosition;
                Stopwatch vWatch = Stopwatch.StartNew();
                int vWritten = await mStore.RunLocked(s =>
                {
                    int vCount;
                    SMBClient.Check(s.WriteFile(out vCount, mHandle, vPosition, vData));
                    return vCount;
                }).ConfigureAwait(false);
                // A count of zero would never shrink pCount, so the loop stops with an error
                // instead.
                if (vWritten <= 0)
                {
                    throw new IOException("The server took no bytes");
                }
                mPosition = vPosition + vWritten;
                pOffset += vWritten;
                pCount -= vWritten;
                await Throttle(vWritten, vWatch).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Logs and swallows the error so the later close steps still run.
        /// </summary>
        static async Task Quietly(Task pTask)
        {
            try
            {
                await pTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("SMBStream: close: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Sends what is gathered, closes the file and what the stream owns.
        /// </summary>
        async Task CloseAsync()
        {
            object vHandle = mHandle;
            if (vHandle == null)
            {
                return;
            }
            try
            {
                await FlushAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // Done in finally, so the stream counts as closed even when the flush throws; that
                // error still reaches the caller after cleanup.
                mHandle = null;
                HttpStreamServer?.Stop();
                await Quietly(mStore.RunLocked(s => s.CloseFile(vHandle))).ConfigureAwait(false);
                // The store is disconnected before the client it was obtained through.
                if (mOwnsStore)
                {
                    await Quietly(mStore.DisconnectAsync()).ConfigureAwait(false);
                }
                if (mOwnsClient)
                {
                    await Quietly(mClient.DisconnectAsync()).ConfigureAwait(false);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only an explicit Dispose closes the remote file; the finalizer path (disposing
                // false) does no network work.
                CloseAsync().GetAwaiter().GetResult();
            }
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            await CloseAsync().ConfigureAwait(false);
            // CloseAsync has already cleared the handle, so the close inside Dispose returns at
            // once and only the base cleanup remains.
            Dispose();
        }
    }
}
