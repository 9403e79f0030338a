// Stand-in for the host's plug-in SDK: the entry points a plug-in sees (PluginContext, IFrontPlugin, ILog).
using System;

namespace Brarovo.Front.Api
{
    /// <summary>Marks the class the host creates when it loads a plug-in assembly.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    /// <summary>What the host hands to the running plug-in; the host sets it before it creates the plug-in.</summary>
    public static partial class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static ILog Log { get; private set; }
        private static Action<string> shutdown;

        public static void Initialize(IOperationService operations, ILog log, Action<string> onShutdown)
        {
            Operations = operations;
            Log = log;
            shutdown = onShutdown;
        }

        /// <summary>Asks the host to stop the plug-in.</summary>
        public static void Shutdown(string message) => shutdown?.Invoke(message);
    }
}
