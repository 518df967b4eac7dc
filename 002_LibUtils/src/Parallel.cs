/*
 * Runs a callback once for each integer in a range, spread over several pool threads. The
 * overloads fill in defaults: a chunk size of 4 and one thread per processor. Each worker
 * repeatedly claims the next chunk by advancing a shared index under a lock. The call blocks until
 * every worker has finished.
 */
using System;

namespace LibUtils
{
    public class Parallel
    {
        public static void For(int fromInclusive, int toExclusive, ForDelegate forDelegate)
        {
            int chunkSize = 4;
            Parallel.For(fromInclusive, toExclusive, chunkSize, forDelegate);
        }

        public static void For(int fromInclusive, int toExclusive, int chunkSize, ForDelegate forDelegate)
        {
            var threadCount = Environment.ProcessorCount;
            Parallel.For(fromInclusive, toExclusive, chunkSize, threadCount, forDelegate);
        }

        public static void For(int fromInclusive, int toExclusive, int chunkSize, int threadCount, ForDelegate forDelegate)
        {
            // This starts one chunk before fromInclusive, so the first claim gets fromInclusive.
            // For example, with from 0 and chunk 4 it starts at -4, and claims then return 0, 4, 8
            // and so on.
            int globalIndex = fromInclusive - chunkSize;
            object _lock = new object();

            DelegateProcess method = delegate
            {
                while (true)
                {
                    int cursor = 0;
                    lock (_lock)
                    {
                        globalIndex += chunkSize;
                        cursor = globalIndex;
                    }

                    for (int i = cursor; i < cursor + chunkSize; i++)
                    {
                        // A worker stops on the first index that reaches toExclusive. For 0..10
                        // with chunk 4, the chunk at 8 runs 8 and 9 and then returns at 10.
                        if (i >= toExclusive)
                        {
                            return;
                        }
                        forDelegate(i);
                    }
                }
            };

            var results = new IAsyncResult[threadCount];
            for (int i = 0; i < threadCount; i++)
            {
                results[i] = method.BeginInvoke(null, null);
            }

            // EndInvoke waits for each worker and rethrows an exception thrown inside forDelegate.
            for (int i = 0; i < threadCount; i++)
            {
                method.EndInvoke(results[i]);
            }
        }
    }
}
