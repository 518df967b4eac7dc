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
        private int mRequestCount;

        public HttpStreamServer(Stream pStream, string pMimeType) : base(System.Net.IPAddress.Loopback, 0)
        {
            mStream = pStream;
            mMimeType = pMimeType;
        }

        internal override async Task HandleRequestAsync(MyHttpClient pRequest, MemoryStream pContent)
        {
            this.mRequestCount++;
            int my = this.mRequestCount;
            MyDebug.WriteLine("#### START REQUEST : {0}", my);
            try
            {

                long num = 0;
                long num2 = 0;

                int length = 1048576;
                if (this.mStream is SMBStream &&
                ((SMBStream)this.mStream).mClient != null)
                {
                    length = (int)((SMBStream)this.mStream).mClient.MaxReadSize;
                }


                bool flag2 = false;
                if (pRequest.HttpHeaders.ContainsKey("Range"))
                {
                    flag2 = true;
                }


                long tlong = 0L;

                using (await this.mLock.LockAsync("LOCK-LENGTH"))
                {
                    try
                    {
                        tlong = this.mStream.Length;
                            
                    }
                    catch (Exception)
                    {
                        MyDebug.WriteLine("Can't get Stream length arrg!");
                    }
                }

                byte[] buffer;

                if (flag2)
                {
                    Match match = Regex.Match((string)pRequest.HttpHeaders["Range"], "bytes=(?<start>\\d*)-?(?<stop>\\d*)");
                    if (match.Success)
                    {
                        if (!string.IsNullOrEmpty(match.Groups["start"].Value))
                        {
                            num = Convert.ToInt64(match.Groups["start"].Value);
                        }
                        if (!string.IsNullOrEmpty(match.Groups["stop"].Value))
                        {
                            num2 = Convert.ToInt64(match.Groups["stop"].Value);
                        }
                        else
                        {
                            num2 = tlong - 1L;
                        }
                        if (string.IsNullOrEmpty(match.Groups["start"].Value) && !string.IsNullOrEmpty(match.Groups["stop"].Value))
                        {
                            // bytes=-N asks for the last N bytes
                            num = Math.Max(0L, tlong - num2);
                            num2 = tlong - 1L;
                        }

                        if (num > tlong || num2 > tlong)
                            throw new ArgumentException("bad range start is upper to length");
                        num2 = Math.Min(num2, tlong - 1L);

                        await pRequest.WritePartialResponseHeader(this.mMimeType, tlong, null, num, num2);

                        if (pRequest.HttpMethod != "HEAD")
                        {
                            buffer = new byte[length];
                            long num4 = num2 + 1L - num;
                            long offset = 0L;
                            while (offset < num4)
                            {
                                long maxChunk = (long)length;
                                long num3 = Math.Min(maxChunk, num4 - offset);
                                int num5 = 0;
                                using (await mLock.LockAsync("LOCK-B"))
                                {
                                        mStream.Position = num + offset;
                                        num5 = mStream.Read(buffer, 0, (int)num3);
                                }
                                if (num5 == 0)
                                {
                                    break;
                                }

                                await pRequest.WriteBytes(buffer, 0, num5);
                                offset += (long)num5;
                            }

                            buffer = null;
                        }
                    }
                    else
                    {
                        await pRequest.WriteFailure();
                    }


                }
                else
                {

                    await pRequest.WriteResponseHeader(this.mMimeType, tlong, null);

                    if (pRequest.HttpMethod != "HEAD")
                    {
                        buffer = new byte[length];
                        while (num < tlong)
                        {
                            long maxChunk = (long)length;
                            long num3 = Math.Min(maxChunk, tlong - num);
                            int num5 = 0;
                            using (await mLock.LockAsync("LOCK-A"))
                            {
                                mStream.Position = num;
                                num5 = mStream.Read(buffer, 0, (int)num3);
                            }
                            if (num5 == 0)
                            {
                                break;
                            }
                            await pRequest.WriteBytes(buffer, 0, num5);
                            num += (long)num5;
                        }
                        buffer = null;
                    }
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vdf5641vdf5:{0}", ex);
            }

            MyDebug.WriteLine("#### END REQUEST : {0}", my);


        }
    }
}
