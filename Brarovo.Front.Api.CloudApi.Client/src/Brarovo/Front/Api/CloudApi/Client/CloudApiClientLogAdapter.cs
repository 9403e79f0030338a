/*
 * Passes each ICloudApiClientLog call unchanged to one of four delegates given to the constructor,
 * so the client logs through whatever sinks the caller supplies. The adapter holds no state beyond
 * these delegates and adds no formatting or filtering.
 */
using System;

namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Адаптер, преобразующий делегаты Info/Warn/Error/Error(msg, ex) плагина
    /// в интерфейс ICloudApiClientLog.
    /// </summary>
    internal class CloudApiClientLogAdapter : Brarovo.Front.Api.CloudApi.Client.ICloudApiClientLog
    {
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly Action<string> _error;
        private readonly Action<string, Exception> _errorEx;

        public CloudApiClientLogAdapter(
            Action<string> info,
            Action<string> warn,
            Action<string> error,
            Action<string, Exception> errorEx)
        {
            _info = info;
            _warn = warn;
            _error = error;
            _errorEx = errorEx;
        }

        public void Info(string message) => _info(message);

        public void Warn(string message) => _warn(message);

        public void Error(string message) => _error(message);

        /// <summary>
        /// The two-argument Error overload has its own delegate, so the exception reaches the sink
        /// apart from the message.
        /// </summary>
        public void Error(string message, Exception exception) => _errorEx(message, exception);
    }
}
