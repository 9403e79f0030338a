/*
 * Attaches a continuation that logs every exception of a faulted task.
 */
using Brarovo.Front.Api.Plugins.Common.Logger;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Plugins.Common.Extensions
{
    public static class TaskExtensions
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TaskExtensions));
        
        public static Task LogExceptions(this Task task)
        {
            // The continuation runs only when the task faults; otherwise the returned continuation
            // task ends cancelled. Flatten unwraps nested AggregateExceptions, so each underlying
            // exception is logged as its own entry.
            return task.ContinueWith(t =>
            {
                foreach (var ex in t.Exception.Flatten().InnerExceptions)
                    _logger.Error($"Catch error in task", ex);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
