/*
 * Collects log files, or log text from a time window, from a fixed folder and hands them to every
 * sender that this assembly provides, found by reflection. File requests pick today's plain .log
 * files or, for any other day, date-prefixed .zip archives. The lookup is lazy, so each sender
 * enumerates the sequence again and the folder is listed again. Text requests build one in-memory
 * stream from the lines whose timestamps fall in a window around a given time, possibly across
 * several daily files, and rewind it for each text sender. Each fan-out logs every sender's
 * outcome and throws if there were senders but none succeeded.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.LogSender.Enums;
using Brarovo.Front.Api.SolbeTia.LogSender.Helpers;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.LogSender.Senders.Files;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

namespace Brarovo.Front.Api.SolbeTia.LogSender
{
    internal static class LogSenderProvider
    {
        //название папки, в которой лежат логи. Жесткий код, так как по-другому никак
        private static string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "braratro", "CashServer", "Logs");

        //название логов. Жесткий код, так как по-другому никак
        private const string PLUGIN_LOG_NAME = "ObdatecQrPayment";
        /// <summary>
        /// These names, like PLUGIN_LOG_NAME, are matched by TryGetLogFilePath as substrings of
        /// file names, not as whole names.
        /// </summary>
        private const string CASH_SERVER_LOG_NAME = "cash-server";
        private const string API_LOG_NAME = "api";
        private const string ERROR_LOG_NAME = "error";

        /// <summary>
        /// Built once, when the class is first used: one instance of every class in this assembly
        /// that implements ILogFileSender, created through its parameterless constructor. Each such
        /// class must be creatable that way, otherwise the type initializer throws and the provider
        /// becomes unusable. The list follows the order GetTypes returns, and senders are tried in
        /// that order.
        /// </summary>
        private static List<ILogFileSender> logFileSenders =
            Assembly.GetExecutingAssembly().GetTypes()
                .Where(x => typeof(ILogFileSender).IsAssignableFrom(x) && x.IsClass)
                .Select(x => (ILogFileSender)Activator.CreateInstance(x))
                .ToList() ?? new List<ILogFileSender>();

        /// <summary>
        /// Same discovery for ILogTextSender classes; a class that implements both interfaces gets
        /// a separate instance in each list.
        /// </summary>
        private static List<ILogTextSender> logTextSenders =
            Assembly.GetExecutingAssembly().GetTypes()
                .Where(x => typeof(ILogTextSender).IsAssignableFrom(x) && x.IsClass)
                .Select(x => (ILogTextSender)Activator.CreateInstance(x))
                .ToList() ?? new List<ILogTextSender>();

        /// <summary>
        /// Entry point for a file request: it reads the request payload, then passes a deferred
        /// sequence of file openers to every file sender.
        /// </summary>
        public static async Task SendLogFilesByRequest(WebSocketRequest request)
        {
            // A missing data token gives null here, which is reported as ArgumentException rather
            // than failing later on a null reference.
            var logData = request.data?.ToObject<GetLogFilesFromPluginRequestData>();
            if (logData == null)
            {
                throw new ArgumentException("Data in request is empty");
            }
            // Today is fixed once, so every sender's re-enumeration compares dates against the
            // same day, even if midnight passes.
            var today = DateTime.Today;

            // Nothing is read from disk yet; GetFilesStreamsToSend runs only when a sender
            // enumerates it.
            await SendFilesToSenders(GetFilesStreamsToSend(logData, today), request, logData);
        }

        /// <summary>
        /// Sends the asked day's log files to the sender of the target ("service"), with the request id in its url
        /// when there is one.
        /// </summary>
        public static async Task<LogSendResult> SendLogFilesToSender(GetLogFilesFromPluginRequestData requestData,
            string crmId, Guid? requestId, string target)
        {
            // Only ServiceLogFileSender instances from the reflected list are candidates; the
            // first whose Name equals target, ignoring case, is used.
            var sender = logFileSenders.OfType<ServiceLogFileSender>()
                .FirstOrDefault(x => string.Equals(x.Name, target, StringComparison.OrdinalIgnoreCase));
            if (sender == null)
            {
                // An unknown target comes back as a failed result, not an exception, unlike the
                // request-based path.
                return new LogSendResult(false, $"No log sender for target '{target}'");
            }

            // DateTime.Today is read on each call here; the sequence is again lazy, so the sender
            // itself triggers the file lookup.
            return await sender.SendFiles(GetFilesStreamsToSend(requestData, DateTime.Today), crmId, requestData, requestId);
        }

        /// <summary>
        /// Turns each chosen path into a (factory, name) pair, so a file is opened only when the
        /// consumer invokes the factory. Every call opens a new stream, which the caller must
        /// dispose. For an archive only the first entry is offered, under the entry's own name; an
        /// archive without entries contributes nothing.
        /// </summary>
        private static IEnumerable<(Func<System.IO.Stream> stream, string filename)> GetFilesStreamsToSend(
            GetLogFilesFromPluginRequestData requestData, DateTime today)
        {
            foreach (var fileToSend in GetFilePathsToSend(requestData, today))
                if (fileToSend.isArchive)
                {
                    using var logZip = ZipFile.OpenRead(fileToSend.filePath);
                    var logZipEntry = logZip.Entries.FirstOrDefault();
                    if (logZipEntry != null)
                    {
                        yield return (() =>
                        {
                            var entryStream = logZipEntry.Open();

                            return entryStream;
                        }, logZipEntry.Name);
                    }
                }
                else
                {
                    // FileShare.ReadWrite lets today's log be read while the logger still has it
                    // open for writing.
                    yield return (() =>
                            File.Open(fileToSend.filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                        Path.GetFileName(fileToSend.filePath));
                }
        }

        /// <summary>
        /// Eager counterpart of GetFilesStreamsToSend: each file, or the first entry of each
        /// archive, is read fully into a byte array. Items with no bytes, including archives
        /// without entries, are not yielded.
        /// </summary>
        private static IEnumerable<(byte[] bytes, string filename)> GetFilesDataToSend(
            GetLogFilesFromPluginRequestData requestData, DateTime today)
        {
            foreach (var fileToSend in GetFilePathsToSend(requestData, today))
            {
                byte[] bytesToSend = null;
                string filenameToSend = null;

                if (fileToSend.isArchive)
                {
                    using var logZip = ZipFile.OpenRead(fileToSend.filePath);
                    var logZipEntry = logZip.Entries.FirstOrDefault();
                    if (logZipEntry != null)
                    {
                        filenameToSend = logZipEntry.Name;
                        using var entryStream = logZipEntry.Open();
                        using var memoryStream = new MemoryStream();
                        entryStream.CopyTo(memoryStream);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        bytesToSend = memoryStream.ToArray();
                    }
                }
                else
                {
                    filenameToSend = Path.GetFileName(fileToSend.filePath);
                    using var fs = File.Open(fileToSend.filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var memoryStream = new MemoryStream();
                    fs.CopyTo(memoryStream);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    bytesToSend = memoryStream.ToArray();
                }

                if (bytesToSend != null && bytesToSend.Length > 0)
                {
                    yield return (bytesToSend, filenameToSend);
                }
            }
        }

        /// <summary>
        /// Decides which log files a file request covers. Explicitly named logs come first, then
        /// the type flags in the fixed order Plugin, CashServer, Api, Error. A request with no
        /// flags counts as Plugin, so a request that only lists logNames still gets the plugin log.
        /// Each name or flag gets one lookup, and a name with no matching file is skipped without
        /// error.
        /// </summary>
        private static IEnumerable<(string filePath, bool isArchive)> GetFilePathsToSend(
            GetLogFilesFromPluginRequestData requestData, DateTime today)
        {
            var requiredLogTypes = requestData.logTypes == LogRequestTypes.None
                ? LogRequestTypes.Plugin
                : requestData.logTypes;
            var logNames = requestData.logNames;

            // The folder is listed once per enumeration; if it does not exist, Directory.GetFiles
            // throws when the sequence is first enumerated.
            var files = Directory.GetFiles(logFolder);
            var logDate = requestData.date.Date;
            // Today's log is searched as a plain .log with no prefix. Any other day, past or
            // future, is searched as a .zip whose name starts with that day's date as
            // "yyyy-MM-dd-".
            var datePrefix = logDate != today ? $"{logDate:yyyy-MM-dd}-" : string.Empty;
            var isArchive = logDate != today;
            var extension = isArchive ? ".zip" : ".log";

            if (logNames != null && logNames.Any())
            {
                // Distinct removes repeated names within logNames only. Each name is a substring
                // match, so a short name can hit a different file, and the first match in the
                // listing wins.
                foreach (var logName in logNames.Distinct())
                    if (TryGetLogFilePath(files, datePrefix, logName, extension, out var logFilePath))
                    {
                        yield return (logFilePath, isArchive);
                    }
            }

            if (requiredLogTypes.HasFlag(LogRequestTypes.Plugin))
            {
                if (TryGetLogFilePath(files, datePrefix, PLUGIN_LOG_NAME, extension, out var logFilePath))
                {
                    yield return (logFilePath, isArchive);
                }
            }

            if (requiredLogTypes.HasFlag(LogRequestTypes.CashServer))
            {
                if (TryGetLogFilePath(files, datePrefix, CASH_SERVER_LOG_NAME, extension, out var logFilePath))
                {
                    yield return (logFilePath, isArchive);
                }
            }

            if (requiredLogTypes.HasFlag(LogRequestTypes.Api))
            {
                // Api and Error append the extension to the name, so the name must be followed
                // directly by it: "api" becomes "api.log" today and "api.zip" for other days.
                // Plugin and CashServer only need the name to appear somewhere in the file name.
                if (TryGetLogFilePath(files, datePrefix, API_LOG_NAME + extension, extension, out var logFilePath))
                {
                    yield return (logFilePath, isArchive);
                }
            }

            if (requiredLogTypes.HasFlag(LogRequestTypes.Error))
            {
                if (TryGetLogFilePath(files, datePrefix, ERROR_LOG_NAME + extension, extension, out var logFilePath))
                {
                    yield return (logFilePath, isArchive);
                }
            }
        }

        /// <summary>
        /// Fans one file sequence out to all file senders, one after another. The same lazy
        /// sequence goes to each sender, so each enumeration lists the folder again and reopens the
        /// files. A sender that throws is logged and the loop moves on to the next.
        /// </summary>
        private static async Task SendFilesToSenders(
            IEnumerable<(Func<Stream> stream, string filename)> fs, WebSocketRequest request,
            GetLogFilesFromPluginRequestData requestData)
        {
            if (fs == null)
            {
                throw new ArgumentNullException(nameof(fs));
            }
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var senders = 0;
            var successSend = 0;
            foreach (var sender in logFileSenders)
            {
                senders++;
                LogSendResult logResult = null;

                try
                {
                    logResult = await sender.SendFilesByRequest(fs, request, requestData);
                    PluginContext.Log.Info(
                        $"Send log to '{sender.Name}' {(logResult?.Success == true ? "Success" : "Failed")}. Description: {logResult?.Data ?? "<NULL>"}");
                    if (logResult.Success)
                    {
                        successSend++;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Send log to '{sender.Name}'. Failed", ex);
                }
            }
            // With senders present, zero successes is an error: 0/3 throws, while 1/3 only logs.
            // With no senders discovered, the method returns quietly.
            if (senders > 0)
            {
                PluginContext.Log.Info(
                    $"Log request with id '{request.id}' finished with {successSend}/{senders} success sends");

                if (successSend == 0)
                {
                    throw new ApplicationException($"Log file not sended by any of {senders} senders");
                }
            }
        }

        /// <summary>
        /// Same fan-out for contents already loaded as byte arrays, as GetFilesDataToSend produces
        /// them; the counting and failure rules are the same.
        /// </summary>
        private static async Task SendFilesToSenders(
            IEnumerable<(byte[] bytes, string filename)> fs, WebSocketRequest request,
            GetLogFilesFromPluginRequestData requestData)
        {
            if (fs == null)
            {
                throw new ArgumentNullException(nameof(fs));
            }
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var senders = 0;
            var successSend = 0;
            foreach (var sender in logFileSenders)
            {
                senders++;
                LogSendResult logResult = null;

                try
                {
                    logResult = await sender.SendFilesByRequest(fs, request, requestData);
                    PluginContext.Log.Info(
                        $"Send log to '{sender.Name}' {(logResult?.Success == true ? "Success" : "Failed")}. Description: {logResult?.Data ?? "<NULL>"}");
                    if (logResult.Success)
                    {
                        successSend++;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Send log to '{sender.Name}'. Failed", ex);
                }
            }
            if (senders > 0)
            {
                PluginContext.Log.Info(
                    $"Log request with id '{request.id}' finished with {successSend}/{senders} success sends");

                if (successSend == 0)
                {
                    throw new ApplicationException($"Log file not sended by any of {senders} senders");
                }
            }
        }

        /// <summary>
        /// Entry point for a text request: builds one in-memory extract of timestamped lines, then
        /// sends it to every text sender. The stream is disposed only after all senders have run.
        /// </summary>
        public static async Task SendLogTextByRequest(WebSocketRequest request)
        {
            var requestData = request.data?.ToObject<GetLogTextFromPluginRequestData>();
            if (requestData == null)
            {
                throw new ArgumentException("Data in request is empty");
            }

            using var streamToSend = await GetTextStreamToSend(request, requestData);
            await SendLogTextToSendersByRequest(streamToSend, request, requestData);
        }

        /// <summary>
        /// Same fan-out and failure rules as SendFilesToSenders, but all text senders share one
        /// MemoryStream.
        /// </summary>
        private static async Task SendLogTextToSendersByRequest(MemoryStream stream, WebSocketRequest request,
            GetLogTextFromPluginRequestData requestData)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var senders = 0;
            var successSend = 0;
            foreach (var sender in logTextSenders)
            {
                senders++;
                LogSendResult logResult = null;

                try
                {
                    // Each sender reads from the start; without this rewind the second sender
                    // would find the stream at the end, where the first left it.
                    stream.Position = 0;
                    logResult = await sender.SendTextByRequest(stream, request, requestData);
                    PluginContext.Log.Info(
                        $"Send log to '{sender.Name}' {(logResult?.Success == true ? "Success" : "Failed")}. Description: {logResult?.Data ?? "<NULL>"}");
                    if (logResult.Success)
                    {
                        successSend++;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Send log to '{sender.Name}'. Failed", ex);
                }
            }
            if (senders > 0)
            {
                PluginContext.Log.Info(
                    $"Log request with id '{request.id}' finished with {successSend}/{senders} success sends");

                if (successSend == 0)
                {
                    throw new ApplicationException($"Log file not sended by any of {senders} senders");
                }
            }
        }

        /// <summary>
        /// Builds the extract for the window datetime ± interval minutes: 12:00 with interval 15
        /// gives 11:45 to 12:15. The log name defaults to the plugin log. Files are visited day by
        /// day, oldest first, and windowIsOpen carries over from one file to the next, so
        /// untimestamped lines at the start of the next day's file still attach to a record inside
        /// the window. Days without a matching file are skipped, so the result can be empty.
        /// </summary>
        private static async Task<MemoryStream> GetTextStreamToSend(WebSocketRequest request,
            GetLogTextFromPluginRequestData requestData)
        {
            var today = DateTime.Today;
            var logName = requestData.logName ?? PLUGIN_LOG_NAME;

            var files = Directory.GetFiles(logFolder);
            var maxDateTime = requestData.datetime.AddMinutes(requestData.interval);
            var minDateTime = requestData.datetime.AddMinutes(-requestData.interval);

            var result = new MemoryStream();
            var windowIsOpen = false;

            foreach (var logDate in GetRequestedLogTextDates(requestData.datetime, minDateTime, maxDateTime))
            {
                // Same date rule as file requests: a plain .log for today, a date-prefixed .zip
                // otherwise.
                var datePrefix = logDate != today ? $"{logDate:yyyy-MM-dd}-" : string.Empty;
                var isArchive = logDate != today;
                var extension = isArchive ? ".zip" : ".log";
                if (TryGetLogFilePath(files, datePrefix, logName, extension, out var logFilePath))
                {
                    windowIsOpen = await AppendFileLogTextToStream(logFilePath, isArchive, minDateTime, maxDateTime,
                        result, windowIsOpen);
                }
            }

            // Rewound so the first reader starts at the beginning, since the writers left the
            // position at the end.
            result.Position = 0;
            return result;
        }

        /// <summary>
        /// Yields at most three dates, oldest first and without repeats: the window's start date if
        /// it is earlier than the requested date, then the requested date, then the window's end
        /// date if it is later. For example, 23:50 with interval 30 spans 23:20 to 00:20, which
        /// gives the requested date and the next one.
        /// </summary>
        private static IEnumerable<DateTime> GetRequestedLogTextDates(DateTime requestedDateTime,
            DateTime minDateTime, DateTime maxDateTime)
        {
            var requestedDate = requestedDateTime.Date;
            var minDate = minDateTime.Date;
            var maxDate = maxDateTime.Date;
            if (minDate < requestedDate)
            {
                yield return minDate;
            }

            yield return requestedDate;

            if (maxDate > requestedDate)
            {
                yield return maxDate.Date;
            }
        }

        /// <summary>
        /// Opens one log file, or the first entry of an archive, and appends its in-window lines to
        /// targetStream. It returns the updated window flag for the next file; an archive without
        /// entries returns the flag unchanged.
        /// </summary>
        private static async Task<bool> AppendFileLogTextToStream(string logFilePath, bool isArchive,
            DateTime minTimestamp, DateTime maxTimestamp, MemoryStream targetStream, bool windowIsOpen)
        {
            if (targetStream == null)
            {
                throw new ArgumentNullException(nameof(targetStream));
            }

            if (isArchive)
            {
                using var logZip = ZipFile.OpenRead(logFilePath);
                var logZipEntry = logZip.Entries.FirstOrDefault();
                if (logZipEntry != null)
                {
                    using var zipStream = logZipEntry.Open();
                    windowIsOpen = await CopyLogLinesWithCheckTimestamp(zipStream, targetStream, minTimestamp,
                        maxTimestamp, windowIsOpen);
                }
            }
            else
            {
                using var fs = File.Open(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                windowIsOpen = await CopyLogLinesWithCheckTimestamp(fs, targetStream, minTimestamp, maxTimestamp,
                    windowIsOpen);
            }

            return windowIsOpen;
        }

        /// <summary>
        /// Copies the lines whose timestamp lies in [minTimestamp, maxTimestamp], both ends
        /// inclusive, plus lines without a timestamp that follow a copied line. Lines are taken to
        /// be in time order. The first timestamp past the window closes it and stops reading this
        /// file. Lines before the window are skipped and leave the flag as it is.
        /// </summary>
        private static async Task<bool> CopyLogLinesWithCheckTimestamp(
            Stream source, Stream target, DateTime minTimestamp, DateTime maxTimestamp, bool windowIsOpen)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            using var streamReader = new StreamReader(source);
            // leaveOpen is true, so disposing the writer flushes into the shared MemoryStream
            // without closing it, and later files and the senders can still use it.
            using var streamWriter = new StreamWriter(target, Encoding.UTF8, 1024, true);
            var line = string.Empty;
            while ((line = await streamReader.ReadLineAsync()) != null)
            {
                if (LogTextLineParser.TryGetTimestamp(line, out var ts) == false)
                {
                    if (windowIsOpen == false)
                    {
                        continue;
                    }

                    // a line without a timestamp (a stack trace) goes with the line before it
                    await streamWriter.WriteLineAsync(line);
                    continue;
                }

                //сравнение по времени, внутри которого находятся логи (в интервале)
                if (ts > maxTimestamp)
                {
                    // Closing the window also drops the untimestamped lines that open the next
                    // file, since they belong to a record after the window.
                    windowIsOpen = false;
                    break;
                }
                else if (ts < minTimestamp)
                {
                    continue;
                }
                else
                {
                    windowIsOpen = true;
                    await streamWriter.WriteLineAsync(line);
                }
            }
            return windowIsOpen;
        }

        /// <summary>
        /// Finds the first listed file whose name contains fileName and ends with extension and,
        /// when prefix is not empty, also starts with prefix. For example, an empty prefix with
        /// "cash-server" and ".log" matches "cash-server.log". When nothing matches it returns
        /// false, with a null path.
        /// </summary>
        private static bool TryGetLogFilePath(string[] files, string prefix, string fileName, string extension,
            out string logFilePath)
        {
            string path = null;
            if (string.IsNullOrEmpty(prefix))
            {
                path = files.FirstOrDefault(x =>
                {
                    var filename = Path.GetFileName(x);
                    return filename.Contains(fileName) && filename.EndsWith(extension);
                });
            }
            else
            {
                path = files.FirstOrDefault(x =>
                {
                    var filename = Path.GetFileName(x);
                    return filename.StartsWith(prefix) && filename.Contains(fileName) && filename.EndsWith(extension);
                });
            }
            logFilePath = path;
            return path != null;
        }
    }
}
