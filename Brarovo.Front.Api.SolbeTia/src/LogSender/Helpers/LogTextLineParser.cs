/*
 * Reads the timestamp a log line starts with ("yyyy-MM-dd HH:mm:ss", milliseconds after a comma
 * or a dot are ignored); a line without one (a continuation such as a stack trace) gives false.
 */
using System;
using System.Globalization;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Helpers
{
    internal static class LogTextLineParser
    {
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

        public static bool TryGetTimestamp(string line, out DateTime timestamp)
        {
            timestamp = default;
            return line != null && line.Length >= TimestampFormat.Length
                && DateTime.TryParseExact(line.Substring(0, TimestampFormat.Length), TimestampFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp);
        }
    }
}
