/*
 * Lets a task run without being awaited while still logging its failures.
 */
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Logs the message of each inner exception after flattening; nothing is logged for success
        /// or cancellation.
        /// </summary>
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(t =>
            {
                foreach (var err in t.Exception.Flatten().InnerExceptions)
                    PluginContext.Log.Error(err.Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
