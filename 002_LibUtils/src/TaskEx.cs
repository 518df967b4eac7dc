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
        public static void RunSync(Func<Task> a)
        {
            // DenyChildAttach stops tasks started inside a from attaching as children, and Unwrap
            // makes Wait return when the task a returns completes. An exception from a comes out
            // wrapped in an AggregateException.
            Task
                .Factory
                .StartNew(a, TaskCreationOptions.DenyChildAttach)
                .Unwrap()
                .Wait();
        }

        /// <summary>
        /// Purpose of this method is to enable a synchronous execution
        /// of an async Action. To block a current thread until the 
        /// async method completes.
        /// </summary>
        /// <param name="a">Async Action</param>
        /// <returns> The T returned by the async Func.</returns>
        public static T RunSync<T>(Func<Task<T>> a)
        {
            Task<T> t = Task
                        .Factory
                        .StartNew(a, TaskCreationOptions.DenyChildAttach)
                        .Unwrap();
            // Wait has already rethrown any failure, so Result never blocks here.
            t.Wait();
            return t.Result;
        }
    }
}
