/*
 * Appends client log entries to customerClient.log in a Logs folder two levels above the configs
 * directory, one line per entry with a timestamp, a level and the data as JSON. All instances
 * write under one static lock, so concurrent writes don't interleave lines. When the file can't be
 * written, the entry goes to the plugin log instead.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Brarovo.Front.Api.DigitalSignage.Log
{
    public sealed class ClientLogger
    {
        /// <summary>
        /// Static, so every ClientLogger instance, including the one each controller creates,
        /// shares this single lock.
        /// </summary>
        private static object lock_obj = new object();
        public string logPath { get; set; }

        public ClientLogger()
        {
            try
            {
                var configPath = PluginContext.Integration.GetConfigsDirectoryPath();
                // Logs sits two levels above the configs directory: a path like X\A\Configs has
                // parents A and then X, which gives X\Logs.
                var logsDirectory = Path.Combine(new DirectoryInfo(configPath)?.Parent?.Parent?.FullName, @"Logs");
                logPath = Path.Combine(logsDirectory, $"customerClient.log");
            }
            catch (Exception ex)
            {
                // On failure logPath stays null, so every later append fails and falls back to the
                // plugin log.
                PluginContext.Log.Warn("Unable to find logs directory: " + ex.Message);
            }
        }

        public void Info(object data, DateTime? time)
        {
            TryAppend("INFO", data, time);
        }

        public void Error(object data, DateTime? time)
        {
            TryAppend("ERROR", data, time);
        }

        private void TryAppend(string level, object data, DateTime? time)
        {
            string content;
            try
            {
                // Data is written as JSON; if serialization throws, its ToString text is used
                // instead.
                content = JsonConvert.SerializeObject(data);
            }
            catch
            {
                content = data?.ToString();
            }

            try
            {
                if (!time.HasValue)
                {
                    // A missing client timestamp is replaced by the server's local time.
                    time = DateTime.Now;
                }

                lock (lock_obj)
                {
                    // Each entry takes one line in the form "[day.month.year
                    // hours:minutes:seconds.milliseconds] LEVEL - content", with a space before
                    // the newline.
                    File.AppendAllText(logPath, $"[{time.Value:dd.MM.yyyy HH:mm:ss.fff}] {level} - {content} {Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // Any write failure, including a null path, sends only the content to the plugin
                // log at Info level, without the level or the time.
                PluginContext.Log.Info($"customerClient: {content}");
            }

        }
    }
}
