/*
 * Keeps one shared, thread-safe stack of byte arrays for reuse through Instance. GetBuffer pops
 * the top array and reuses it only if its length matches the request; otherwise it allocates a new
 * one. ReturnBuffer pushes arrays back until the pool holds 4000.
 */
using System;
using System.Collections.Concurrent;

namespace LibUtils.Utils
{
    public class MyDefaultBufferPool
    {
        private static MyDefaultBufferPool instance;

        static MyDefaultBufferPool()
        {
            instance = new MyDefaultBufferPool();
        }

        private readonly ConcurrentStack<byte[]> stackByteBuffers = 
            new ConcurrentStack<byte[]>();

        private const int maxPoolSize = 4000;

        public static MyDefaultBufferPool Instance
        {
            get
            {
                return instance;
            }
        }

        public byte[] GetBuffer(int bufferSize)
        {
            byte[] buffer;
            if (stackByteBuffers.TryPop(out buffer))
            {
                // A popped array of another length is dropped, not pushed back. A reused array
                // keeps whatever bytes it held before.
                if (buffer.Length == bufferSize)
                {
                    return buffer;
                }
                else
                {
                    buffer = new byte[bufferSize];
                }
            }
            else
            {
                buffer = new byte[bufferSize];
            }
            return buffer;
        }

        public void ReturnBuffer(byte[] buffer)
        {
            if (buffer != null)
            {
                // Null arrays are ignored. Once the count reaches maxPoolSize, returned arrays are
                // not kept.
                if (this.stackByteBuffers.Count < maxPoolSize)
                {
                    stackByteBuffers.Push(buffer);
                }
            }
        }

        public void Dispose()
        {
            stackByteBuffers.Clear();
        }
    }
}
