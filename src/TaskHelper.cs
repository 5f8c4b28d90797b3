/*
 * Provides a debounce wrapper for actions and a queue that runs async jobs one at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Finch
{
    public static class TaskHelper
    {
        /// <summary>
        /// Each call increments a shared counter and waits; only the call that still holds the
        /// latest number when its delay ends runs func. With 300 ms, calls at 0 ms and 100 ms run
        /// func once, at about 400 ms.
        /// </summary>
        public static Action Debounce(this Action func, int milliseconds = 300)
        {
            var last = 0;
            return () =>
            {
                var current = Interlocked.Increment(ref last);
                Task.Delay(milliseconds).ContinueWith(task =>
                {
                    if (current == last) func();
                    task.Dispose();
                });
            };
        }
    }
    
    public class TaskQueue
    {
        /// <summary>
        /// One slot, so each job starts only after the previous one finishes. The release in
        /// finally keeps a failing job from blocking the jobs after it.
        /// </summary>
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);
     
        public async Task<T> Enqueue<T>(Func<Task<T>> taskGenerator)
        {
            await this.semaphore.WaitAsync();
     
            try
            {
                return await taskGenerator();
            }
            finally
            {
                this.semaphore.Release();
            }
        }
        
        public async Task Enqueue(Func<Task> taskGenerator)
        {
            await this.semaphore.WaitAsync();
     
            try
            {
                await taskGenerator();
            }
            finally
            {
                this.semaphore.Release();
            }
        }
    }
}
