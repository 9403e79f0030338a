/*
 * Hosts the plugin's web API inside the front process. The constructor hooks assembly resolution
 * and unhandled-exception reporting, prepares app settings in the config directory, builds and
 * starts a Kestrel host, and then makes sure a WPF Application with a running dispatcher exists.
 * If building or starting the host throws, both handlers are removed and the exception is
 * rethrown, so no UI thread is created. Dispose undoes the constructor, and the static
 * ownsUiDispatcher flag links dispatcher creation to its shutdown.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.DigitalSignage.Properties;
using Brarovo.Front.Api.DigitalSignage.Settings;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace Brarovo.Front.Api.DigitalSignage
{
    [PluginLicenseModuleId(21031801)]
    public class DigitalSignagePlugin : IFrontPlugin
    {
        private readonly IWebHost webHost;

        /// <summary>
        /// True only while an Application created by InitializeUiDispatcher is running; an
        /// Application that already existed is never shut down here.
        /// </summary>
        private static bool ownsUiDispatcher;

        public DigitalSignagePlugin()
        {
            // Registered before the host is built, so assembly loads that fail while building and
            // starting it already reach ResolveAssembly.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            var configDirectory = PluginContext.Integration.GetConfigsDirectoryPath();

            // Runs before CreateWebHost, which adds appsettings.json from this directory as a
            // required file.
            AppSettingsProvider.CreateIfNotExists(configDirectory);

            try
            {
                webHost = CreateWebHost(configDirectory);
                webHost.Start();
            }
            catch
            {
                // webHost is still null when CreateWebHost itself threw, hence the
                // null-conditional call.
                webHost?.Dispose();
                AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
                throw;
            }

            // Reached only after the host started successfully.
            InitializeUiDispatcher();
        }
        public static IWebHost CreateWebHost(string appSettingsDirectory)
        {
            var startupDirectory = Path.GetDirectoryName(
                (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
            // A missing settings directory falls back to the entry assembly's directory, which is
            // also the content root below.
            if (!Directory.Exists(appSettingsDirectory))
            {
                appSettingsDirectory = startupDirectory;
            }

            var configuration = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                .SetBasePath(appSettingsDirectory)
                .AddJsonFile("appsettings.json", false, true)
                .AddEnvironmentVariables()
                .Build();

            // Environment variables are added after the JSON file, so a variable named
            // AppSettings__ServiceAddress overrides the file value; the result is the URL Kestrel
            // listens on.
            var serviceAddress = Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<string>(configuration, "AppSettings:ServiceAddress");

            return new WebHostBuilder()
                .UseContentRoot(startupDirectory)
                .UseConfiguration(configuration)
                .UseKestrel()
                .UseUrls(serviceAddress)
                .UseStartup<Startup>()
                .Build();
        }

        /// <summary>
        /// Host first, then the UI dispatcher, then the AppDomain handlers, mirroring the
        /// constructor in reverse.
        /// </summary>
        public void Dispose()
        {
            webHost.Dispose();
            ShutdownUiDispatcher();
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
        }
        /// <summary>
        /// Every unhandled exception in the AppDomain shows the same generic error message; the
        /// exception itself is not inspected.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eargs)
        {
            PluginContext.Operations.AddErrorMessage(
                LocalizedStrings.ErrorCustomerScreenGeneric,
                LocalizedStrings.PluginDisplayName);
        }

        /// <summary>
        /// Looks for "&lt;name&gt;.dll" next to the entry assembly. For example, "System.Reactive,
        /// Version=..., Culture=neutral" gives the name "System.Reactive"; that file must exist,
        /// and then the copy under lib is loaded instead. Returning null lets the load fail as
        /// usual, and any exception is logged and also yields null.
        /// </summary>
        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name).Name;

                var executingDirectory = Path.GetDirectoryName(
                    (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                if (executingDirectory == null)
                {
                    return null;
                }

                var filepath = executingDirectory + "/" + name + ".dll";

                // This check applies to System.Reactive too, so the lib copy is loaded only if the
                // top-level dll is also present.
                if (!File.Exists(filepath))
                {
                    return null;
                }

                switch (name)
                {
                    /*
                     * Для System.Reactive сборка нужна другая, т.к. с помощью NuGet-пакета приехала сборка для 4.0 фреймворка,
                     * т.е. часть api там крешится, поэтому подгружаем другую сборку,
                     * т.к. на данный момент это единственный компонент ломающийся на старом фреймворке,
                     * то проверку для других dll на корректную версию не делаем
                     */
                    case "System.Reactive":
                        return Assembly.LoadFrom(executingDirectory + "/lib/System.Reactive.dll");

                    default:
                        return Assembly.LoadFrom(filepath);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn(string.Format("ResolveAssembly error: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// Creates an Application only if none exists in the AppDomain. It runs on a new STA thread
        /// with explicit shutdown, so it keeps running without windows. The caller blocks until
        /// Startup fires, so the dispatcher loop is already running when the constructor returns.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            // Set before the thread starts, so ShutdownUiDispatcher knows this plugin is
            // responsible for the Application.
            ownsUiDispatcher = true;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };

                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after signalling, so the wait handle is set only
                    // once, before the using block disposes it.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });
                // WPF requires a single-threaded apartment, and it must be set before Start.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                uiThreadStartedSignal.WaitOne();
            }
        }
        /// <summary>
        /// Only shuts down an Application the plugin created, and Join blocks until that thread
        /// exits unless it is the calling thread.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (!ownsUiDispatcher)
            {
                return;
            }

            // Cleared first, so a second Dispose returns early instead of shutting down again.
            ownsUiDispatcher = false;
            var dispatcher = Application.Current.Dispatcher;
            dispatcher.InvokeShutdown();
            // Joining the dispatcher's own thread would wait forever, so Join is skipped there.
            if (dispatcher.Thread != Thread.CurrentThread)
            {
                dispatcher.Thread.Join();
            }
        }
    }
}
