using System;
using System.Threading.Tasks;

namespace Apiary
{
    public static class TaskTimeoutExtensions
    {
        /// <summary>
        /// Waits for the task, throwing TimeoutException when it has not finished in time.
        /// </summary>
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
            {
                throw new TimeoutException();
            }
            await task;
        }

        public static async Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout)
        {
            await ((Task)task).TimeoutAfter(timeout);
            return await task;
        }
    }
}
