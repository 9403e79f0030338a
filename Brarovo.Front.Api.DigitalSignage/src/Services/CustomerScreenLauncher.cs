/*
 * Starts the customer screen executable next to this assembly and rolls its log files into dated
 * zip archives. Launch works out the shared Logs folder from the plugin's config directory, kills
 * any running instances with the same process name, starts a new one with quoted command-line
 * arguments, and checks it in the background. CreateZipArchive archives the logs once at once,
 * then again every day through a timer, and prunes old archives. Dispose stops that timer and
 * kills the screen processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class CustomerScreenLauncher : IDisposable
    {
        /// <summary>
        /// Used both as the name matched when killing processes and as the base of the screen log
        /// file name.
        /// </summary>
        public string ProcessName = "customerScreen";
        private const string ClientName = "customerClient";
        /// <summary>
        /// Computed on each access, so a change to ProcessName also changes the log and archive
        /// names.
        /// </summary>
        private string CustomerScreenLog => ProcessName + ".log";
        private const string CustomerClientLog = ClientName + ".log";
        private Timer _archiveTimer;
        private const long BUFFER_SIZE = 4096;

        /// <summary>
        /// Wraps a value in double quotes and escapes inner quotes with a backslash. Null, empty or
        /// whitespace input becomes an empty quoted argument, so a flag such as --logPath still
        /// receives a value.
        /// </summary>
        private static string QuoteArg(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "\"\"";
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        public void Launch(string url, Settings.AppSettings appSettings)
        {
            if (url == null) throw new ArgumentNullException(nameof(url));

            string logFilePath = null;
            try
            {
                // Logs sits two levels above the config directory. A missing parent makes
                // Path.Combine throw, the catch logs it, and logFilePath stays null, which
                // QuoteArg turns into an empty quoted value.
                var configDir = PluginContext.Integration.GetConfigsDirectoryPath();
                var pluginsDirectoryPath = new DirectoryInfo(configDir).Parent?.Parent?.FullName;
                var logsPath = Path.Combine(pluginsDirectoryPath, "Logs");
                logFilePath = Path.Combine(logsPath, CustomerScreenLog);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Unable to find logs directory: " + ex.Message);
            }

            // Ends earlier instances first, so only the process started below stays running.
            KillAllCustomerScreenProcess();

            var path = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "customerScreen.exe");

            // Empty when DisplayNumber has no value, so the display flag is left out and only a
            // trailing space remains.
            var startArguments =
                $"{(appSettings.DisplayNumber.HasValue ? $"--displayNumber={appSettings.DisplayNumber}" : string.Empty)}";

            var displayConfig = $"--allowSingleDisplay={appSettings.AllowSingleDisplayForCustomerScreen}";

            // With DisplayNumber 2 and single display allowed, this gives --url="<url>"
            // --allowSingleDisplay=True --displayNumber=2 --logPath="<path>", because a bool
            // formats as True or False.
            var additionalArguments = "--url=" + QuoteArg(url) + " " + displayConfig + " " + startArguments + " --logPath=" + QuoteArg(logFilePath);

            PluginContext.Log.Info(
                $"CustomerScreenApp launch [path: {path}, url: {url}, allowSingleDisplay: {appSettings.AllowSingleDisplayForCustomerScreen}], startArgs:{additionalArguments}");

            Process customerScreenProcess;
            try
            {
                customerScreenProcess = Process.Start(path, additionalArguments);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                PluginContext.Log.Error($"CustomerScreenApp launch failed: {ex.Message}. NativeErrorCode={ex.NativeErrorCode}. Path={path}");
                PluginContext.Log.Warn("Possible AppLocker/antivirus/policy block. Check Windows Event Log: Microsoft-Windows-AppLocker/EXE and DLL (events 8004). ");
                // A Win32Exception means the executable could not be started, so the method
                // returns without monitoring.
                return;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("CustomerScreenApp launch failed: " + ex.Message, ex);
                return;
            }

            if (customerScreenProcess == null)
            {
                PluginContext.Log.Warn("CustomerScreenApp launch returned null process.");
                return;
            }

            PluginContext.Log.Info($"CustomerScreenApp process started. pid={customerScreenProcess.Id}");

            // The Process object now belongs to this work item, which disposes it in the finally
            // block. The launching thread does not wait for the eight-second check.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromSeconds(8));
                    if (customerScreenProcess.HasExited)
                    {
                        PluginContext.Log.Warn($"CustomerScreenApp exited shortly after start. pid={customerScreenProcess.Id}, exitCode={customerScreenProcess.ExitCode}");
                    }
                    else
                    {
                        PluginContext.Log.Info($"CustomerScreenApp is running. pid={customerScreenProcess.Id}");
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("Unable to verify CustomerScreenApp process state: " + ex.Message);
                }
                finally
                {
                    customerScreenProcess.Dispose();
                }
            });
        }

        /// <summary>
        /// Runs the archive step once now, then schedules it daily. The local handler captures
        /// cashServerLogsPath, so every later run uses the folder found here.
        /// </summary>
        public void CreateZipArchive()
        {
            string cashServerLogsPath = null;
            try
            {
                var configDir = PluginContext.Integration.GetConfigsDirectoryPath();
                var pluginsDirectoryPath = new DirectoryInfo(configDir)?.Parent?.Parent?.FullName;
                cashServerLogsPath = Path.Combine(pluginsDirectoryPath, "Logs");
                Path.Combine(cashServerLogsPath, CustomerScreenLog);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"Unable to find logs directory: " + ex.Message);
            }

            CreateZipArchive(cashServerLogsPath, false);

            var currentTime = DateTime.Now;
            // The first run is at 00:05 tomorrow. At 22:00 the due time is 2h05m, and after that
            // the period is one day.
            var startTime = currentTime.Date.AddDays(1).AddMinutes(5);

            var timerDueTime = startTime - currentTime;
            PluginContext.Log.Info($"Next archive: {startTime:dd.MM-HH:mm} ({timerDueTime})");

            _archiveTimer = new Timer(OnArchiveTimerAlarm, null, timerDueTime, TimeSpan.FromDays(1));

            void OnArchiveTimerAlarm(object state)
            {
                CreateZipArchive(cashServerLogsPath, false);
            }
        }

        /// <summary>
        /// The work in this method happens inside one catch-all block, so failures are only logged.
        /// When logPerformance is true, the full exception is logged as well.
        /// </summary>
        private void CreateZipArchive(string cashServerLogsPath, bool logPerformance)
        {
            try
            {
                var logFile = Path.Combine(cashServerLogsPath, CustomerScreenLog);

                var lastDate = File.GetCreationTime(logFile).Date;

                // A screen log created today has nothing to roll yet, so the archive step is
                // skipped.
                if (File.Exists(logFile) && lastDate == DateTime.Now.Date)
                {
                    PluginContext.Log.Info($"Skip archive");
                    return;
                }

                // The archive is named after yesterday's date, in the form
                // yyyy-MM-dd-customerScreen.zip. That matches the daily run shortly after
                // midnight.
                var archiveName = Path.Combine(cashServerLogsPath,
                    $"{DateTime.Now.AddDays(-1):yyyy-MM-dd}-{CustomerScreenLog.Replace(".log", ".zip")}");

                // This check keeps a second run on the same day from adding to or rebuilding
                // yesterday's archive.
                if (File.Exists(archiveName))
                {
                    PluginContext.Log.Info("Archive exists " + archiveName);
                    return;
                }

                var clientLog = Path.Combine(cashServerLogsPath, CustomerClientLog);
                PluginContext.Log.Info(
                    $"Create archive for {logFile} and {clientLog}. Log creation date: {lastDate}. Result path: {archiveName}");

                try
                {
                    // A failure on the screen log is logged here and does not stop the client log
                    // from being archived.
                    AddFileToZip(archiveName, logFile);
                    File.Delete(logFile);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"Error occur while creating archive for " + CustomerScreenLog + ": " + ex.Message);
                }

                // This call has no inner try. A missing or locked client log throws to the outer
                // catch, and the retention pass below is then skipped.
                AddFileToZip(archiveName, clientLog);
                File.Delete(clientLog);

                var archiveSuffix = CustomerScreenLog.Replace(".log", ".zip");
                var archivedFiles = Directory.GetFiles(cashServerLogsPath, "*.zip", SearchOption.TopDirectoryOnly)
                    .Where(x => Path.GetFileName(x).EndsWith("-" + archiveSuffix));

                foreach (var file in archivedFiles)
                {
                    // The first three dash-separated parts of the name are year, month and day. A
                    // dash inside ProcessName therefore does not affect parsing.
                    var line = Path.GetFileName(file).Split('-');
                    var date = new DateTime(int.Parse(line[0]), int.Parse(line[1]), int.Parse(line[2]));

                    // Archives dated before the day five days ago are deleted, so at most about
                    // six daily archives are kept.
                    if (date < DateTime.Now.AddDays(-5).Date)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Unable to create archive: " + ex.Message);

                if (logPerformance)
                {
                    PluginContext.Log.Warn($"Unable to create archive: {ex}");
                }
            }
        }

        private static void AddFileToZip(string zipFilename, string fileToAdd)
        {
            // OpenOrCreate adds parts to an existing package. An existing part with the same file
            // name is deleted first, so the new copy replaces it.
            using (Package zip = Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                var destFilename = ".\\" + Path.GetFileName(fileToAdd);
                var uri = PackUriHelper.CreatePartUri(new Uri(destFilename, UriKind.Relative));

                if (zip.PartExists(uri))
                {
                    zip.DeletePart(uri);
                }

                var packagePart = zip.CreatePart(uri, "", CompressionOption.Normal);

                using (var fileStream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read))
                using (var dest = packagePart.GetStream())
                {
                    CopyStream(fileStream, dest);
                }
            }
        }

        private static void CopyStream(FileStream inputStream, Stream outputStream)
        {
            // The buffer is never larger than the file. For an empty file it has length zero, the
            // first Read returns 0, and the part is left empty.
            long bufferSize = inputStream.Length < BUFFER_SIZE ? inputStream.Length : BUFFER_SIZE;
            var buffer = new byte[bufferSize];
            int bytesRead = 0;
            long bytesWritten = 0;
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, bytesRead);
                bytesWritten += bufferSize;
            }
        }

        /// <summary>
        /// The loop is inside a single try, so an exception from any one Kill ends it and the
        /// remaining matching processes are not visited.
        /// </summary>
        public void KillAllCustomerScreenProcess()
        {
            try
            {
                foreach (var process in Process.GetProcessesByName(ProcessName))
                {
                    using (process)
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"Kill Process error: {ex}");
            }
        }

        /// <summary>
        /// Kills every process with ProcessName, including ones this instance did not start.
        /// </summary>
        public void Dispose()
        {
            _archiveTimer?.Dispose();
            KillAllCustomerScreenProcess();
        }
    }
}
