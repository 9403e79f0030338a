using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Tests
{
    /// <summary>Runs FrontHost under mono with a plug-in and input lines, as the README's start command does.</summary>
    internal static class FrontHostRun
    {
        public static string Run(string pluginDll, string config, params string[] lines) => RunWith(pluginDll, "--config", config, lines);

        /// <summary>Runs it with one option, --config or --data, when its value isn't null.</summary>
        public static string RunWith(string pluginDll, string option, string value, params string[] lines)
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var arguments = $"\"{Path.Combine(directory, "FrontHost.exe")}\" \"{Path.Combine(directory, pluginDll)}\""
                + (value == null ? "" : $" {option} \"{value}\"");
            var start = new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // A home of its own, so that user settings a plug-in saves don't reach the next run.
            start.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                process.StandardInput.WriteLine(string.Join("\n", lines));
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
