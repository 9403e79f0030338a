/*
 * Writes the plug-in's log lines through the host's log (PluginContext.Log), each tagged with the
 * source class, the calling method and, for the *Order methods, the order they are about.
 */
using Brarovo.Front.Api.Data.Orders;
using System;
using System.Runtime.CompilerServices;

namespace Brarovo.Front.Api.Plugins.Common.Logger
{
    public class PluginLogger
    {
        private readonly string _source;

        public PluginLogger(string source)
        {
            _source = source;
        }

        public void Info(string message, [CallerMemberName] string method = null) => PluginContext.Log.Info(Format(message, method));

        public void InfoCallerOnly([CallerMemberName] string method = null) => Info(string.Empty, method);

        public void Warn(string message, [CallerMemberName] string method = null) => PluginContext.Log.Warn(Format(message, method));

        public void Warn(string message, Exception ex, [CallerMemberName] string method = null) => PluginContext.Log.Warn(Format($"{message}: {ex}", method));

        public void Error(string message, Exception ex = null, [CallerMemberName] string method = null) => PluginContext.Log.Error(Format(message, method), ex);

        public void InfoOrder(string message, object order, [CallerMemberName] string method = null) => Info(WithOrder(message, order), method);

        public void WarnOrder(string message, object order, [CallerMemberName] string method = null) => Warn(WithOrder(message, order), method);

        public void WarnOrder(string message, object order, Exception ex, [CallerMemberName] string method = null) => Warn(WithOrder(message, order), ex, method);

        public void ErrorOrder(string message, object order, Exception ex = null, [CallerMemberName] string method = null) => Error(WithOrder(message, order), ex, method);

        private string Format(string message, string method) => $"[{_source}.{method}] {message}";

        private static string WithOrder(string message, object order)
        {
            var text = order is IOrder o ? $"{o.Id} (#{o.Number})" : order?.ToString() ?? "<none>";
            return $"{message} (order {text})";
        }
    }
}
