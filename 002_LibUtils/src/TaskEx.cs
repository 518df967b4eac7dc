using System;
using System.Threading.Tasks;

namespace LibUtils
{
    public class TaskEx
    {
        /// <summary>
        /// Purpose of this method is to enable a synchronous execution
        /// of an async Action. To block a current thread until the 
        /// async method completes.
        /// </summary>
        /// <param name="a">Async Action</param>
        public static void RunSync(Action a)
        {
            // DenyChildAttach stops tasks started inside a from attaching as children, so Wait
            // returns when a returns. An exception from a comes out wrapped in an
            // AggregateException.
            Task
                .Factory
                .StartNew(a, TaskCreationOptions.DenyChildAttach)
                .Wait();
        }

        /// <summary>
        /// Purpose of this method is to enable a synchronous execution
        /// of an async Action. To block a current thread until the 
        /// async method completes.
        /// </summary>
        /// <param name="a">Async Action</param>
        /// <returns> The T returned by the async Func.</returns>
        public static T RunSync<T>(Func<T> a)
        {
            Task<T> t = Task
                        .Factory
                        .StartNew(a, TaskCreationOptions.DenyChildAttach);
            // Wait has already rethrown any failure, so Result never blocks here.
            t.Wait();
            return t.Result;
        }
    }
}
