/*
 * Attaches a continuation that logs every inner exception of a faulted task.
 */
using Brarovo.Front.Api.Plugins.Common.Logger;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.Extensions
{
    public static class TaskExtensions
    {
        private static readonly PluginLogger _logger = new PluginLogger("TaskExtensions");

        public static Task LogExceptions(this Task task)
        {
            // The caller gets the continuation, not the source task, and it ends canceled when the
            // source does not fault, so awaiting it then throws; Flatten logs each nested
            // exception separately.
            return task.ContinueWith(t =>
            {
                foreach(var e in t.Exception.Flatten().InnerExceptions)
                {
                    _logger.Error("Catch error in task", e);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
