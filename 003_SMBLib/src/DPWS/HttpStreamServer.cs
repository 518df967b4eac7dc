/*
 * Serves one stream over HTTP with a fixed MIME type, answering both full requests and single
 * byte-range requests. Each request reads the stream length under the shared lock. It then writes
 * either a plain response header or, after parsing the Range header into an inclusive start and
 * end, a partial response header. Unless the method is HEAD, it then copies the bytes in chunks.
 * Every chunk sets the position and reads while holding the same lock, so another request cannot
 * move the shared position between that seek and its read.
 */
using LibUtils;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LibUtils.Threading;
using SMBLib.Client;

namespace SMBLib.DPWS
{
    public class HttpStreamServer : MyHttpServer
    {

        public LibUtils.Threading.AsyncLock mLock = new LibUtils.Threading.AsyncLock();

        private System.Threading.CancellationTokenSource mCancelSource = new CancellationTokenSource();
        private Stream mStream;
        private string mMimeType;
        /// <summary>
        /// Used only to number the start and end debug lines of each request.
        /// </summary>
        private int mRequestCount;

        /// <summary>
        /// Passes the loopback address and port 0 to the base server. The stream and MIME type are
        /// kept for every request.
        /// </summary>
        public HttpStreamServer(Stream pStream, string pMimeType) : base(System.Net.IPAddress.Loopback, 0)
        {
            mStream = pStream;
            mMimeType = pMimeType;
        }

        internal override async Task HandleRequestAsync(MyHttpClient pRequest, MemoryStream pContent)
        {
            this.mRequestCount++;
            int requestNumber = this.mRequestCount;
            MyDebug.WriteLine("#### START REQUEST : {0}", requestNumber);
            try
            {

                long start = 0;
                long end = 0;

                // Chunks default to 1 MiB. When the stream is an SMBStream with a client, they
                // follow that client's maximum read size instead.
                int chunkSize = 1048576;
                if (this.mStream is SMBStream &&
                ((SMBStream)this.mStream).mClient != null)
                {
                    chunkSize = (int)((SMBStream)this.mStream).mClient.MaxReadSize;
                }


                bool isRange = false;
                if (pRequest.HttpHeaders.ContainsKey("Range"))
                {
                    isRange = true;
                }


                // Stays 0 if reading Length throws. In that case the full response announces
                // length 0 and copies nothing.
                long streamLength = 0L;

                using (await this.mLock.LockAsync("LOCK-LENGTH"))
                {
                    try
                    {
                        streamLength = this.mStream.Length;
                            
                    }
                    catch (Exception)
                    {
                        MyDebug.WriteLine("Can't get Stream length arrg!");
                    }
                }

                byte[] buffer;

                if (isRange)
                {
                    // Both digit groups may be empty, so the match fails only when "bytes=" is
                    // absent. For a length of 1000, "bytes=100-" gives 100..999, and a bare
                    // "bytes=" gives 0..999.
                    Match match = Regex.Match((string)pRequest.HttpHeaders["Range"], "bytes=(?<start>\\d*)-?(?<stop>\\d*)");
                    if (match.Success)
                    {
                        if (!string.IsNullOrEmpty(match.Groups["start"].Value))
                        {
                            start = Convert.ToInt64(match.Groups["start"].Value);
                        }
                        if (!string.IsNullOrEmpty(match.Groups["stop"].Value))
                        {
                            end = Convert.ToInt64(match.Groups["stop"].Value);
                        }
                        else
                        {
                            end = streamLength - 1L;
                        }
                        // For a length of 1000, "bytes=-200" first sets end to 200. Here it
                        // becomes start 800, end 999.
                        if (string.IsNullOrEmpty(match.Groups["start"].Value) && !string.IsNullOrEmpty(match.Groups["stop"].Value))
                        {
                            // bytes=-N asks for the last N bytes
                            start = Math.Max(0L, streamLength - end);
                            end = streamLength - 1L;
                        }

                        // A start or end beyond the length throws here. The outer catch logs it
                        // and no header is written. An end equal to the length passes this check
                        // and is clamped to length-1 on the next line.
                        if (start > streamLength || end > streamLength)
                            throw new ArgumentException("bad range start is upper to length");
                        end = Math.Min(end, streamLength - 1L);

                        await pRequest.WritePartialResponseHeader(this.mMimeType, streamLength, null, start, end);

                        if (pRequest.HttpMethod != "HEAD")
                        {
                            buffer = new byte[chunkSize];
                            // The end is inclusive, so 100..999 is 900 bytes.
                            long rangeLength = end + 1L - start;
                            long offset = 0L;
                            while (offset < rangeLength)
                            {
                                long toRead = Math.Min(chunkSize, rangeLength - offset);
                                int read = 0;
                                using (await mLock.LockAsync("LOCK-B"))
                                {
                                        // The position is set on every chunk because other
                                        // requests move it between chunks.
                                        mStream.Position = start + offset;
                                        read = mStream.Read(buffer, 0, (int)toRead);
                                }
                                // A zero read means the stream ended before the announced range.
                                // Stopping here prevents an endless loop.
                                if (read == 0)
                                {
                                    break;
                                }

                                await pRequest.WriteBytes(buffer, 0, read);
                                offset += read;
                            }

                            buffer = null;
                        }
                    }
                    else
                    {
                        // Reached only when the Range header does not match the pattern.
                        await pRequest.WriteFailure();
                    }


                }
                else
                {

                    await pRequest.WriteResponseHeader(this.mMimeType, streamLength, null);

                    // HEAD requests get only the header.
                    if (pRequest.HttpMethod != "HEAD")
                    {
                        buffer = new byte[chunkSize];
                        while (start < streamLength)
                        {
                            long toRead = Math.Min(chunkSize, streamLength - start);
                            int read = 0;
                            using (await mLock.LockAsync("LOCK-A"))
                            {
                                mStream.Position = start;
                                read = mStream.Read(buffer, 0, (int)toRead);
                            }
                            if (read == 0)
                            {
                                break;
                            }
                            await pRequest.WriteBytes(buffer, 0, read);
                            start += read;
                        }
                        buffer = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so the caller never sees a failure from
                // this method.
                MyDebug.WriteLine("EX-vdf5641vdf5:{0}", ex);
            }

            MyDebug.WriteLine("#### END REQUEST : {0}", requestNumber);


        }
    }
}
