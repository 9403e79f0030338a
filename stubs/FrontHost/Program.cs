// Stand-in for the host program's start: FrontHost.exe <plug-in dll> [--config <file>] [--data <folder>].
// The plug-in's settings come from its .config file, as the host gives each plug-in its own configuration.
using System;
using System.IO;

namespace FrontHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono FrontHost.exe <plug-in dll> [--config <file>] [--data <folder>]");
                return 2;
            }
            var pluginPath = Path.GetFullPath(args[0]);
            var config = Option(args, "--config") ?? pluginPath + ".config";
            var data = Option(args, "--data") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            if (File.Exists(config) && AppDomain.CurrentDomain.SetupInformation.ConfigurationFile != Path.GetFullPath(config))
            {
                var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.GetFullPath(config) };
                // Mono reads settings from <entry assembly>.config, not from the domain's file: run a copy beside a copy of it.
                var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, "FrontHost.exe");
                File.Copy(typeof(Program).Assembly.Location, exe);
                File.Copy(config, exe + ".config");
                try { return AppDomain.CreateDomain("plug-in", null, setup).ExecuteAssembly(exe, args); }
                finally { Directory.Delete(Path.GetDirectoryName(exe), true); }
            }
            var host = new Host(Console.In, Console.Out, data);
            host.Load(pluginPath);
            host.Run();
            return 0;
        }

        private static string Option(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? Path.GetFullPath(args[index + 1]) : null;
        }
    }
}
