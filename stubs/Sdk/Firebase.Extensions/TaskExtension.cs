// Stand-in of Firebase's TaskExtension: runs a continuation on the main thread.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        /// <summary>
        /// The continuation is posted to the synchronization context of the calling (main) thread;
        /// without one it runs on the thread that completes the task.
        /// </summary>
        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            var scheduler = SynchronizationContext.Current != null
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Default;
            return task.ContinueWith(continuation, CancellationToken.None, TaskContinuationOptions.None, scheduler);
        }
    }
}
