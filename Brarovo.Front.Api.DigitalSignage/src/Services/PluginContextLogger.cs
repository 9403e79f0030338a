/*
 * Adapts the IPluginLogger interface to the static PluginContext.Log. Each of Info, Warn and Error
 * passes its message unchanged to the log method of the same level.
 */
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    internal sealed class PluginContextLogger : IPluginLogger
    {
        public void Info(string message)
        {
            PluginContext.Log.Info(message);
        }

        public void Warn(string message)
        {
            PluginContext.Log.Warn(message);
        }

        public void Error(string message)
        {
            PluginContext.Log.Error(message);
        }
    }
}
