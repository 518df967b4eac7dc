using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LibUtils.Strings;
using LibUtils;

namespace LibUtils.Threading
{
    /// <summary>
    /// This class allows to manage some locks between threads.
    /// </summary>
    public class AsyncLock : IDisposable
    {
        #region MEMBERS
        private SemaphoreSlim m_semaphore;
        private int m_maxCurrentCount = 1;
        #endregion

        #region FIELDS
        /// <summary>
        /// The semaphore is free when count is greater to 0.
        /// </summary>
        public bool IsAvailable
        {
            get {
                return (m_semaphore == null) || (m_semaphore.CurrentCount > 0);
            }
        }

        private string m_lockName = null;
        #endregion

        #region CONS DESTRUC
        public AsyncLock()
        {
            m_maxCurrentCount = 1;
        }

        public AsyncLock(int pMaxConcurrency)
        {
            m_maxCurrentCount = pMaxConcurrency;
        }
        #endregion

        public Task<Releaser> LockAsync(string pNameLock = null, CancellationToken pCancelToken = default(CancellationToken))
        {
            if (m_semaphore == null)
            {
                Interlocked.CompareExchange(ref m_semaphore, new SemaphoreSlim(m_maxCurrentCount), null);
            }

            var task = m_semaphore.WaitAsync(pCancelToken);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                m_lockName = pNameLock;
                if (!String.IsNullOrEmpty(pNameLock))
                {
                    MyDebug.WriteLine(String.Format("+++++++++++++++++++++++++++++++++++++++++++"));
                    MyDebug.WriteLine(String.Format("{{{{{{ AQUIRE LOCK : {0}", pNameLock));
                }
                return Task.FromResult(new Releaser(this, pNameLock));
            }

            return task.ContinueWith((t, state) => 
            {
                t.GetAwaiter().GetResult();
                Releaser releaser = new Releaser(state as AsyncLock, pNameLock);
                if (!String.IsNullOrEmpty(pNameLock))
                {
                    MyDebug.WriteLine(String.Format("+++++++++++++++++++++++++++++++++++++++++++"));
                    MyDebug.WriteLine(String.Format("{{{{{{ AQUIRE LOCK : {0}", pNameLock));
                }
                return releaser;
            },
            this, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public struct Releaser : IDisposable
        {

            public string Name { get; set; }

            private readonly AsyncLock m_toRelease;

            internal Releaser(AsyncLock toRelease, string pNameLock)
            {
                m_toRelease = toRelease;
                Name = pNameLock;
            }
            public void Dispose()
            {
                try
                {
                    if (!String.IsNullOrEmpty(Name))
                    {
                        MyDebug.WriteLine(String.Format("}}}}}} RELEASE LOCK : {0}", Name));
                        MyDebug.WriteLine(String.Format("----------------------------------------"));
                    }

                    if (m_toRelease != null && m_toRelease.m_semaphore != null)
                    {
                        m_toRelease.m_semaphore.Release();
                    }
                }
                catch (Exception e)
                {
                    MyDebug.WriteLine(String.Format("EX-vdf54vdf65:{0}", e.ToString() ));
                }
            }
        }

        public void Dispose()
        {
            if (m_semaphore != null)
            {
                m_semaphore.Dispose();
                m_semaphore = null;
                m_lockName = null;
            }
        }

    }

    public class EventWaitHandleAsync : IDisposable
    {
        TaskCompletionSource<bool> m_tcs;
        EventWaitHandle m_ewh;
        EventResetMode m_mode;

        public EventWaitHandleAsync(bool initialState, EventResetMode pmode)
        {
            m_mode = pmode;
            m_tcs = new TaskCompletionSource<bool>(); 
            m_ewh = new EventWaitHandle(initialState, pmode);
            if( initialState )
            {
                Set();
            }
        }

        public void Set()
        {
            m_tcs.TrySetResult(true);
            m_ewh.Set();
        }

        public void Reset()
        {
            m_tcs = new TaskCompletionSource<bool>(); 
            m_ewh.Reset();
        }

        public bool WaitOne() { return WaitOne( TimeSpan.FromMilliseconds(-1) ); }
        public bool WaitOne(int pTimeout) { return WaitOne( TimeSpan.FromMilliseconds(pTimeout) ); } 
        public bool WaitOne(TimeSpan pTimeout)
        {
            bool res = m_ewh.WaitOne(pTimeout);
            if( res && m_mode == EventResetMode.AutoReset )
            {
                Reset();
            }
            return res;
        }

        #region public Task WaitAsync()
        public Task<bool> WaitAsync() { return WaitAsync( TimeSpan.FromMilliseconds(-1) ); }
        public Task<bool> WaitAsync(int pTimeout) { return WaitAsync( TimeSpan.FromMilliseconds(pTimeout) ); }
        #endregion public Task WaitAsync()

        //If no timeout is specified then we'll simply wait for the event handle
        //to be signaled asyncronously via our TaskCompletionSource.  If a timeout is specified we'll use Task.WhenAny in order to return when either the
        //event handle has been signaled or when the specified task has passed, otherwise if no conditions are met false will be returned. The timeout is
        //used as a simple way for you as a caller to check for signaling and to choose whether or not to keep waiting in your own code;
        //once WaitAsync(TimeSpan Timeout) returns false you can then check if you want to keep waiting; if so call WaitAsync again - The status of the event handle is unaffected in this case, the only way a WaitAsync call will complete is either when the timeout passes or if the event handle is signaled.
        #region public Task WaitAsync()
        public async Task<bool> WaitAsync(TimeSpan pTimeout)
        {
            List<Task> allTask = new List<Task>();
            allTask.Add(m_tcs.Task);
            if (pTimeout.Milliseconds >= 0)
            {
                allTask.Add(Task.Delay(pTimeout));
            }
            var taskFinished = await Task.WhenAny(allTask);

            bool isTaskFinished = ( m_tcs.Task == taskFinished );
            if (isTaskFinished && m_mode == EventResetMode.AutoReset)
            {
                Reset();
            }
            
            return isTaskFinished;
            
        }
        #endregion public Task WaitAsync()

        public void Dispose()
        {
            m_tcs?.TrySetCanceled();
            m_ewh?.Dispose();
        }
     
    }

    public class ManualResetEventAsync : EventWaitHandle
    {
        public ManualResetEventAsync(bool initialState) : base(initialState, EventResetMode.ManualReset) {}
    }

    public class AutoResetEventAsync : EventWaitHandle
    {
        public AutoResetEventAsync(bool initialState) : base(initialState, EventResetMode.AutoReset) { }
    }
}
