/*
 * Keeps queued work in a priority queue keyed by priority and then by a rising counter, so work of
 * equal priority runs first in, first out. At most four items run at once. Each finished item,
 * failed or not, frees its slot and pumps the queue again.
 */
using Microsoft.Extensions.Logging;

namespace Client.Main.Controllers
{
    /// <summary>
    /// Runs background work (asset loads, spawns) a few at a time, higher priorities first; a
    /// failing task is logged.
    /// </summary>
    public class TaskScheduler
    {
        public enum Priority
        {
            /// <summary>
            /// PriorityQueue dequeues the smallest key, so High (0) runs before Normal and Low.
            /// </summary>
            High,
            Normal,
            Low
        }

        private const int MaxRunning = 4;

        private readonly PriorityQueue<(Func<Task> Work, string Name), (Priority, long)> _queue = new();
        private readonly ILogger _logger = MuGame.AppLoggerFactory?.CreateLogger<TaskScheduler>();
        private long _order;
        private int _running;

        public void QueueTask(Func<Task> task, Priority priority, string name)
        {
            lock (_queue)
                _queue.Enqueue((task, name), (priority, _order++));
            Pump();
        }

        private void Pump()
        {
            while (true)
            {
                (Func<Task> Work, string Name) next;
                lock (_queue)
                {
                    if (_running >= MaxRunning || !_queue.TryDequeue(out next, out _))
                        return;
                    // The slot is taken under the same lock that checked the count, so pumps
                    // running at the same time cannot start a fifth task.
                    _running++;
                }

                _ = Run(next.Work, next.Name);
            }
        }

        private async Task Run(Func<Task> work, string name)
        {
            try
            {
                await Task.Run(work);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Task {Name} failed.", name);
            }
            finally
            {
                lock (_queue)
                    _running--;
                Pump();
            }
        }
    }
}
