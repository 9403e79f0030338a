using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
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

        /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the servers stand-in (stubs/Servers) on a free port and returns once it listens; its output is drained from then on.</summary>
        public static Process StartServers(out int port)
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            port = FreePort();
            var dll = Path.GetFullPath(Path.Combine(directory, "../../../../stubs/Servers/bin", Path.GetFileName(Path.GetDirectoryName(directory)), "net10.0/Servers.dll"));
            var servers = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}") { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            while ((line = servers.StandardOutput.ReadLine()) != null && !line.StartsWith("Servers listening on")) { }
            if (line == null)
            {
                servers.Dispose();
                throw new InvalidOperationException($"The servers stand-in {dll} ended before it listened");
            }
            Task.Run(() => { while (servers.StandardOutput.ReadLine() != null) { } });
            return servers;
        }
    }

    /// <summary>A reader of the lines queued for a host in this process; it reads null when none is left.</summary>
    internal sealed class QueueReader : TextReader
    {
        private readonly ConcurrentQueue<string> lines;

        public QueueReader(ConcurrentQueue<string> lines) => this.lines = lines;

        public override string ReadLine() => lines.TryDequeue(out var line) ? line : null;
    }
}
