/*
 * Thin wrapper over PluginContext.Log. The plain methods pass the message through unchanged. The
 * Signed methods prefix it with the constructor's source in brackets, so source "Qr" turns
 * "started" into "[Qr] started". When no source was given, the message stays bare.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Log
{
    public sealed class PluginLogger
    {
        private readonly string _source;

        public PluginLogger() { }

        public PluginLogger(string source) => _source = source;

        public void Info(string message) => PluginContext.Log.Info(message);
        public void Error(string message) => PluginContext.Log.Error(message);
        public void Error(string message, Exception exc) => PluginContext.Log.Error(message, exc);

        public void SignedInfo(string message) => PluginContext.Log.Info(FormatSigned(message));
        public void SignedWarn(string message) => PluginContext.Log.Warn(FormatSigned(message));
        public void SignedError(string message) => PluginContext.Log.Error(FormatSigned(message));
        public void SignedError(string message, Exception exc) => PluginContext.Log.Error(FormatSigned(message), exc);
        private string FormatSigned(string message) => !string.IsNullOrEmpty(_source) ? $"[{_source}] {message}" : message;
    }
}
