using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared
{
    public static class TaskHelper
    {
        /// <summary>
        /// For a task that nobody awaits: its failure is observed, as whoever ran it has reported it.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
