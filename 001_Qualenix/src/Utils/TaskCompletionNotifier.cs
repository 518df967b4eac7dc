/*
 * Exposes the state of a Task<TResult> as properties with change notifications, for code that
 * listens to PropertyChanged. The properties read the task directly. If the task was still running
 * at construction, a continuation raises IsCompleted and then the names for its final state once
 * it ends. That continuation runs on the constructing thread's SynchronizationContext when one
 * exists, otherwise on the current TaskScheduler.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Qualenix.Utils
{
    public sealed class TaskCompletionNotifier<TResult> : INotifyPropertyChanged
    {
        public TaskCompletionNotifier(Task<TResult> task)
        {
            Task = task;
            // A task that has already finished gets no continuation and raises no events; its
            // final values are read straight from the properties.
            if (!task.IsCompleted)
            {
                var scheduler = SynchronizationContext.Current == null ? TaskScheduler.Current : TaskScheduler.FromCurrentSynchronizationContext();
                task.ContinueWith(t =>
                {
                    // Listeners are checked only when the task ends, so anyone who subscribes
                    // later receives nothing.
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("IsCompleted"));
                        if (t.IsCanceled)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("IsCanceled"));
                        }
                        else if (t.IsFaulted)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("IsFaulted"));
                            PropertyChanged(this, new PropertyChangedEventArgs("ErrorMessage"));
                        }
                        else
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("IsSuccessfullyCompleted"));
                            PropertyChanged(this, new PropertyChangedEventArgs("Result"));
                        }
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, scheduler);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public Task<TResult> Task { get; private set; }
        /// <summary>
        /// Returns default(TResult) unless the task ran to completion, so reading it neither blocks
        /// nor rethrows the task's exception.
        /// </summary>
        public TResult Result { get { return (Task.Status == TaskStatus.RanToCompletion) ? Task.Result : default(TResult); } }
        public bool IsCompleted { get { return Task.IsCompleted; } }
        public bool IsSuccessfullyCompleted { get { return Task.Status == TaskStatus.RanToCompletion; } }
        public bool IsCanceled { get { return Task.IsCanceled; } }
        public bool IsFaulted { get { return Task.IsFaulted; } }
    }
}
