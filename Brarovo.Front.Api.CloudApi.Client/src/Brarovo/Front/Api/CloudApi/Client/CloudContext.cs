/*
 * Finds every method marked with CloudOperationAttribute in the assembly that calls Register, gets
 * one instance of each type that has such methods, and registers each method as an external
 * string-to-string operation under the "CloudApiIn" service. The instance comes either from the
 * type's public parameterless constructor or from a generic parameterless method on the supplied
 * factory. Incoming text is deserialized into the method's single parameter type. Methods
 * returning Task are waited on synchronously, and the handler always returns null. Registration
 * handles are kept on a stack that Dispose empties, releasing the newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Отвечает за регистрацию облачных операций.
    /// </summary>
    /// <example>
    /// ctx.Register();
    /// или
    /// ctx.Register(new ServiceFactory());
    /// </example>
    public class CloudContext : IDisposable
	{
		private readonly ICloudApiClientLog log;
		private readonly ICloudApiExternalOperations operations;

		/// <summary>
		/// Filled by RegisterOperation and emptied by Dispose, so handles are released in reverse
		/// registration order.
		/// </summary>
		private readonly Stack<IDisposable> disposables = new Stack<IDisposable>();

		public CloudContext(
			ICloudApiClientLog log,
			ICloudApiExternalOperations operations)
		{
			this.log = log ?? throw new ArgumentNullException(nameof(log));
			this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
		}

		/// <summary>
		/// Контекст облака поверх журнала и внешних операций хоста плагина
		/// </summary>
		public CloudContext()
			: this(
				new CloudApiClientLogAdapter(PluginContext.Log.Info, PluginContext.Log.Warn, PluginContext.Log.Error, PluginContext.Log.Error),
				new CloudApiExternalOperationsAdapter())
		{
		}

		/// <summary>
		/// <para>Регистрация всех операций, помеченных атрибутом <see cref="CloudOperationAttribute"/>.</para>
		/// <para>Класс с операций должен иметь публичный конструктор без параметров если не используется фабрика <see cref="ICloudServiceFactory"/>.</para>
		/// <para>CloudApiClient - name for cloud operation URLs, for example:</para>
		/// <para>http://localhost:9998/Transports/CloudApiClient/CloudApiCall?accountKey=...&amp;instanceId=...</para>
		/// </summary>
		public void Register(ICloudServiceFactory factory = null)
		{
			log.Info("Start register CloudOperations.");
			// Static and non-public methods are gathered too, so RegisterService can reject them
			// with a named error instead of skipping them silently.
			var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
			// GetCallingAssembly is the assembly whose code called Register, so the operations
			// must live in the caller's assembly.
			var services = Assembly.GetCallingAssembly()
				.GetTypes()
				.Select(type => (type, operations: type.GetMethods(bindingFlags).Where(x => x.GetCustomAttribute<CloudOperationAttribute>() != null).ToArray()))
				.Where(x => x.operations.Length > 0)
				.ToArray();

			// A name is the short type name plus the method name, so overloads or same-named types
			// in different namespaces collide. For example, two methods Foo.Bar both yield
			// "Foo_Bar", and nothing is registered.
			var ambiguousOperation = services
				.SelectMany(service => service.operations.Select(operation => GetOperationName(service.type, operation)))
				.GroupBy(x => x)
				.FirstOrDefault(x => x.Count() > 1);
			if (ambiguousOperation != null)
				throw new InvalidOperationException($"Ambiguous cloud operation [cloudOperationName: \"{ambiguousOperation.Key}\"]");

			if (factory == null)
			{
				foreach (var (type, operations) in services)
				{
					// This is checked type by type inside the loop, so types handled earlier stay
					// registered when a later type throws.
					if (type.GetConstructors(BindingFlags.Public | BindingFlags.Instance).Any(x => x.GetParameters().Length == 0) == false)
						throw new InvalidOperationException($"Cloud service must have a public constructor without parameters [cloudServiceName: \"{type.Name}\"]");

					var service = Activator.CreateInstance(type);
					RegisterService(service, operations);
				}
			}
			else
			{
				// Single throws unless the factory type has exactly one public instance method
				// with no parameters and one generic argument.
				var factoryMethod = factory.GetType()
					.GetMethods(BindingFlags.Public | BindingFlags.Instance)
					.Single(x => x.GetParameters().Length == 0 && x.GetGenericArguments().Length == 1);

				foreach (var (type, operations) in services)
				{
					// For a type MyService this invokes the factory's method as
					// Method<MyService>(). A null result makes RegisterService throw.
					var service = factoryMethod
						.MakeGenericMethod(type)
						.Invoke(factory, null);

					RegisterService(service, operations);
				}
			}

			log.Info("Finish register CloudOperations.");
		}

		private void RegisterService(
			object service,
			MethodInfo[] operations)
		{
			if (service == null)
				throw new ArgumentNullException(nameof(service));

			if (operations == null)
				throw new ArgumentNullException(nameof(operations));

			foreach (var operation in operations)
			{
				var operationName = GetOperationName(service.GetType(), operation);

				if (operation.IsStatic)
					throw new InvalidOperationException($"CloudOperationAttribute must be used only for non-static methods [cloudOperationName: \"{operationName}\"]");

				if (operation.IsPublic == false)
					throw new InvalidOperationException($"CloudOperationAttribute must be used only for public methods [cloudOperationName: \"{operationName}\"]");

				var parametersInfo = operation.GetParameters();
				if (parametersInfo.Length > 1)
					throw new InvalidOperationException($"Cloud operation can have maximum 1 parameter [cloudOperationName: \"{operationName}\"]");

				// Task<T> is also rejected, because its type is not exactly Task.
				if (operation.ReturnType != typeof(void) && operation.ReturnType != typeof(System.Threading.Tasks.Task))
					throw new InvalidOperationException($"Cloud operation cannot have return values [cloudOperationName: \"{operationName}\"]");

				var requestType = parametersInfo.SingleOrDefault()?.ParameterType;

				// A parameterless method gets a null argument array. For a Task result, GetResult
				// blocks until it completes and rethrows its failure. A void result yields null
				// and is skipped.
				RegisterOperation(operationName, requestType, request => (operation.Invoke(service, requestType != null ? new[] { request } : null) as System.Threading.Tasks.Task)?.GetAwaiter().GetResult());
			}
		}

		private void RegisterOperation(
			string operationName,
			Type requestType,
			Action<object> callback)
		{
			if (operationName == null)
				throw new ArgumentNullException(nameof(operationName));

			if (callback == null)
				throw new ArgumentNullException(nameof(callback));

			const string serviceName = "CloudApiIn";
			var disposable = operations.RegisterExternalOperation<string, string>(serviceName, operationName, x =>
			{
				// Input that is empty or whitespace gives a null request even when the method
				// expects one. Deserialization uses JsonConvert without the settings configured in
				// galveRio.Utils.JsonExtensions.
				var request = requestType != null && !string.IsNullOrWhiteSpace(x)
					? JsonConvert.DeserializeObject(x, requestType)
					: null;
				callback(request);
				return null;
			});
			disposables.Push(disposable);

			log.Info($"CloudOperation registered successfully: [ServiceName: {serviceName}, OperationName: {operationName}]");
		}

		private static string GetOperationName(
			Type serviceType,
			MethodInfo operation)
		{
			if (serviceType == null)
				throw new ArgumentNullException(nameof(serviceType));

			if (operation == null)
				throw new ArgumentNullException(nameof(operation));

			return $"{serviceType.Name}_{operation.Name}";
		}

		public void Dispose()
		{
			// Only a RemotingException is swallowed. Any other exception stops the loop and leaves
			// the remaining handles on the stack.
			while (disposables.Any())
			{
				var disposable = disposables.Pop();

				try
				{
					disposable.Dispose();
				}
				catch (RemotingException)
				{
				}
			}
		}
	}
}
