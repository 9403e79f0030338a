/*
 * Forwards info and error messages, optionally with an exception, unchanged to the shared
 * PluginContext.Log, adding no formatting or filtering.
 */
namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Log
{
    public sealed class PluginLogger
    {
        public void Info(string message)
        {
            PluginContext.Log.Info(message);
        }

        public void Error(string message)
        {
            PluginContext.Log.Error(message);
        }
        
        /// <summary>
        /// Hands the exception to the underlying log as its own argument, not folded into the
        /// message.
        /// </summary>
        public void Error(string message, System.Exception exc)
        {
            PluginContext.Log.Error(message, exc);
        }
    }
}
