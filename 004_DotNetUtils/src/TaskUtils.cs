/*
 * Waits for all tasks and calls reportProgressAction about every 250 ms until they finish. Only
 * IsCompleted is checked and whenAllTask is never awaited itself, so a faulted or cancelled task
 * ends the wait without rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DotNetUtils
{
    public static class TaskUtils
    {
        public static async Task WhenAllEx(ICollection<Task> tasks,
            Action<ICollection<Task>> reportProgressAction)
        {
            var whenAllTask = Task.WhenAll(tasks);
            while (true)
            {
                Task delayTask = Task.Delay(250);
                await Task.WhenAny(whenAllTask, delayTask);
                if (whenAllTask.IsCompleted)
                {
                    return;
                }

                reportProgressAction(tasks);
            }
        }
    }
}
