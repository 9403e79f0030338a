/*
 * Registers the plugin's services in the dependency injection container, all as singletons. The
 * logger, data context factory and application settings are built during the call. The event
 * logger factory, resources service and method call settings factory are built by lambdas the
 * first time they are resolved, using the logger, instance info or settings registered here.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Infrastructure.Log;
using Brarovo.Front.Api.DigitalSignage.Services;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.DigitalSignage.Storage;
using System;
using System.Net.Http;
using System.Reflection;
using galveRio.Logging;
using galveRio.Logging.Events;
using galveRio.Service;
using galveRio.ServiceClient;

namespace Brarovo.Front.Api.DigitalSignage.DI {
	/// <summary>
	/// Класс содержит методы расширения для реализации DI
	/// </summary>
	public static class Bindings {
		/// <summary>
		/// The method for new DI
		/// </summary>
		/// <param name="services">collection of services</param>
		/// <param name="configuration">application configuration</param>
		public static void AddCustomBindings ( this IServiceCollection services, IConfiguration configuration ) {
			// One logger instance is registered under both interfaces, so ILog and IStructedLog
			// resolve to the same object.
			var logger = new PluginLogger ();
			services.AddSingleton<ILog>(logger);
			services.AddSingleton<IStructedLog>(logger);

			// The instance gets a new Guid on each registration, and takes its name from the
			// assembly that called AddCustomBindings.
			services.AddSingleton ( new InstanceInfo ( Guid.NewGuid(), Assembly.GetCallingAssembly().GetName().Name ) );

			services.AddSingleton<IEventLoggerFactory> ( provider => {
				var structedLog = provider.GetService<IStructedLog>();
				var inst = provider.GetService<InstanceInfo>();
				return new EventLoggerFactory ( structedLog, inst, "undefinedHttp" );
			} );

			// services
			services.AddSingleton<CustomerScreen> ();
			services.AddSingleton<CustomerScreenLauncher>();
			services.AddSingleton<NotifiersService>();
			services.AddSingleton<TerminalSettings>();
			services.AddSingleton<SettingsService> ();
			services.AddSingleton<DecimalToMoneyConverter> ();
			services.AddSingleton<CustomerScreenOrderFactory> ();
			// The plugin integration must already be available here, because the storage path is
			// read during registration.
			var _dataContextFactory = new DataContextFactory ( PluginContext.Integration.GetDataStorageDirectoryPath () );
			services.AddSingleton ( _dataContextFactory );

			services.AddSingleton<IQrService, QrService> ();
			services.AddSingleton<IResourcesService> ( provider => {
				var log = provider.GetService<ILog>();
				// Because the registration is a singleton, this client is created once and shared
				// by that one service.
				HttpClient client = new HttpClient();
				return new ResourcesService ( PluginContext.Integration.GetDataStorageDirectoryPath (), log, client );
			});

			// The timeout and retry values used below come from this bound section.
			AppSettings appSettings = configuration.GetSection ( "AppSettings" ).Get<AppSettings> ();
			services.AddSingleton<AppSettings>(appSettings);
			services.AddSingleton<AppSettingsProvider>();

			services.AddSingleton<IMethodCallSettingsFactory> ( provider => {
				var settings = provider.GetService<AppSettings>();
				return new MethodCallSettingsFactory ( settings.DefaultCallTimeout, settings.DefaultRetryCount );
			} );
		}
	}
}
