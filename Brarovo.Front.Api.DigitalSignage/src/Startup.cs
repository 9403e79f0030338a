/*
 * Configures the plugin's ASP.NET Core host. ConfigureServices registers SignalR, MVC core and the
 * plugin services, mostly as singletons; several storages are created up front, and AppSettings is
 * bound from the "AppSettings" section. Configure builds the pipeline in order: default and static
 * files, the customer screen SignalR hub, then MVC routes. It then hooks lifetime logging and
 * CloudContext disposal, and runs a fixed startup sequence that ends with cloud registration.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Log;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Services;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.DigitalSignage.Storage;
using System;
using System.IO;

namespace Brarovo.Front.Api.DigitalSignage
{
    public class Startup
    {
        private readonly IConfiguration configuration;

        public Startup(IConfiguration configuration)
        {
            // The injected configuration is the one built in CreateWebHost; null is rejected at
            // construction.
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSignalR();

            services.AddSingleton<PluginLogger>();
            services.AddSingleton<CustomerScreen>();
            services.AddSingleton<CustomerScreenLauncher>();
            services.AddSingleton<NotifiersService>();
            services.AddSingleton<TerminalSettings>();
            services.AddSingleton<SettingsService>();
            services.AddSingleton<RecommendationService>();
            services.AddSingleton<ButtonService>();
            services.AddSingleton<DecimalToMoneyConverter>();
            services.AddSingleton<CustomerScreenOrderFactory>();

            // The data storage path is read once, here, and fixed for the host's lifetime.
            var dataContextFactory = new DataContextFactory(PluginContext.Integration.GetDataStorageDirectoryPath());
            services.AddSingleton<DataContextFactory>(dataContextFactory);

            var imagesStorage = new ImagesStorage();
            services.AddSingleton<ImagesStorage>(imagesStorage);

            var recommendationStorage = new RecommendationStorage();
            services.AddSingleton<RecommendationStorage>(recommendationStorage);

            var activeRecommendationStorage = new ActiveRecommendationStorage();
            services.AddSingleton<ActiveRecommendationStorage>(activeRecommendationStorage);

            // The bound instance is registered as-is, so every consumer shares the values read at
            // startup; the ResourcesService factory below captures it as well.
            var appSettings = configuration.GetSection("AppSettings").Get<AppSettings>();
            services.AddSingleton(appSettings);

            services.AddHttpClient();
            services.AddTransient<CsImagesClient>();
            services.AddTransient<ScreenshotService>();
            services.AddSingleton<CustomerScreenWebApi>();
            services.AddSingleton<CloudContext>();
            services.AddSingleton<IQrService, QrService>();
            services.AddSingleton<IUserPointService, UserPointService>();

            // The factory runs on first resolve; in debug mode resources are taken from a fixed
            // local path instead of the data storage directory.
            services.AddSingleton<IResourcesService>(provider =>
            {
                var pluginLogger = provider.GetService<PluginLogger>();

                var environment = DigitalSignageDebugReader.IsDebug
                    ? @"C:/test"
                    : PluginContext.Integration.GetDataStorageDirectoryPath();
                return new ResourcesService(environment, pluginLogger, appSettings.LogPerformance);
            });

            services
                .AddSingleton<AppSettingsProvider>()
                .AddMvcCore()
                .AddControllersAsServices()
                .AddJsonFormatters(x => x.Initialize());
        }

        public void Configure(IApplicationBuilder app, IApplicationLifetime appLifetime)
        {
            // Must precede UseStaticFiles: it rewrites a directory request such as "/" to its
            // index.html, which the static file middleware then serves.
            app.UseDefaultFiles();
            app.UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = ctx =>
                {
                    // prevent caching of index.html and ngsw files
                    var withoutCaching = "no-cache, no-store, must-revalidate";
                    var fileName = Path.GetFileName(ctx.File.Name);
                    // For example, "ngsw-worker.js" matches by prefix and "INDEX.HTML" matches
                    // ignoring case, so both get no-cache; "main.js" keeps normal caching.
                    if ((string.Equals(fileName, "index.html", StringComparison.OrdinalIgnoreCase)
                         || fileName.StartsWith("ngsw", StringComparison.OrdinalIgnoreCase)))
                    {
                        ctx.Context.Response.Headers["Cache-Control"] = new StringValues(withoutCaching);
                    }
                }
            });

            // The options object the framework passes in is given unlimited buffer sizes.
            app.UseSignalR(routes =>
            {
                // Clients connect to the customer screen hub at this path.
                routes.MapHub<CustomerScreenHub>("/api/hubs/customerScreen", conf =>
                {
                    conf.ApplicationMaxBufferSize = long.MaxValue;
                    conf.TransportMaxBufferSize = long.MaxValue;
                });
            });

            app.UseMvc(routes =>
            {
                // "mex" maps the bare "/api" to the Mex controller's Get action; "default" maps
                // paths such as "/api/X/Y" to action Y on controller X.
                routes.MapRoute(
                    name: "mex",
                    template: @"api",
                    defaults: new { controller = "Mex", action = "Get" });

                routes.MapRoute(
                    name: "default",
                    template: "api/{controller}/{action}");
            });

            appLifetime.ApplicationStarted.Register(() => app.ApplicationServices.GetRequiredService<PluginLogger>().Info("Web.api host successfully started."));
            appLifetime.ApplicationStopped.Register(() => app.ApplicationServices.GetRequiredService<PluginLogger>().Info("Web.api host stoped."));
            // CloudContext is disposed while the host is stopping, before the stopped notification
            // is logged.
            appLifetime.ApplicationStopping.Register(() =>
            {
                var log = app.ApplicationServices.GetRequiredService<PluginLogger>();
                log.Info("Web.api host stopping.");

                app.ApplicationServices.GetRequiredService<CloudContext>().Dispose();
                log.Info("CloudContext disposed.");
            });

            var customerScreenLauncher = app.ApplicationServices.GetRequiredService<CustomerScreenLauncher>();
            // Runs before the optional launch below.
            customerScreenLauncher.CreateZipArchive();

            var appSettings = app.ApplicationServices.GetRequiredService<AppSettings>();
            if (appSettings.ShowCustomerScreenWindow)
            {
                var serviceAddress = appSettings.ServiceAddress.Replace("*", "localhost");
                customerScreenLauncher.Launch(serviceAddress, appSettings);
            }
            else
            {
                PluginContext.Log.Info("CustomerScreenApp launch disabled.");
            }

            app.ApplicationServices.GetRequiredService<ButtonService>().InitButtons();
            app.ApplicationServices.GetRequiredService<NotifiersService>().Subscribe();

            // The data context is used only to initialize storage and is disposed right after.
            using (var dataContext = app.ApplicationServices.GetRequiredService<DataContextFactory>().GetDataContext())
            {
                dataContext.Initialize();
            }
            app.ApplicationServices.GetRequiredService<ImagesStorage>().Initialize();
            app.ApplicationServices.GetRequiredService<SettingsService>().Init();

            // Cloud registration comes last, after data, images and settings are initialized.
            var cloudContext = app.ApplicationServices.GetRequiredService<CloudContext>();
            var cloudServiceFactory = new CloudServiceFactory(app.ApplicationServices);
            cloudContext.Register(cloudServiceFactory);
            PluginContext.Log.Info("CloudContext registered.");
        }
    }
}
