using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Client.Main.Controllers
{
    /// <summary>Work handed to the main thread, run at the start of each update.</summary>
    public static class MainThreadDispatcher
    {
        public enum WorkPriority
        {
            High,
            Normal,
            Low
        }

        private static readonly ConcurrentQueue<(Action Action, string Name)>[] Queues =
            { new(), new(), new() };

        public static void Enqueue(Action action, WorkPriority priority = WorkPriority.Normal, string name = null)
            => Queues[(int)priority].Enqueue((action, name));

        /// <summary>
        /// Runs the actions queued so far, higher priorities first; called on the main thread. A
        /// failing action is logged and the rest still run.
        /// </summary>
        public static void RunPending(ILogger logger)
        {
            foreach (var queue in Queues)
            {
                int count = queue.Count;
                while (count-- > 0 && queue.TryDequeue(out var work))
                {
                    try
                    {
                        work.Action();
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Main-thread work {Name} failed.", work.Name ?? "(unnamed)");
                    }
                }
            }
        }
    }
}
