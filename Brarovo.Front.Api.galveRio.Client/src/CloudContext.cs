/*
 * Finds every type in the assembly that calls Register whose methods carry
 * CloudOperationAttribute, creates one instance of each such type, and registers each marked
 * method as an external operation named "TypeName_MethodName" under one fixed service name.
 * Instances come either from a public parameterless constructor or from the factory's single
 * generic parameterless method. When a request arrives, its JSON body is deserialized into the
 * method's parameter type and the method runs synchronously. Each registration handle is pushed
 * onto a stack, and Dispose releases the handles in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using Brarovo.Front.Api.CloudApi.Client;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.galveRio.Client
{
    /// <summary>
    /// Контекст текущего запущенного плагина для взаимодействия с облаком.
    /// </summary>
    public class CloudContext : IDisposable
    {
        #region Attributes
        /// <summary>
        /// Registration handles, kept in the order they were made so that Dispose releases the
        /// newest first.
        /// </summary>
        private readonly Stack<IDisposable> disposables = new Stack<IDisposable>();
        #endregion

        #region Methods

        /// <summary>
        /// Зарегистрировать обработчики запросов операции из облака в плагине.
        /// </summary>
        /// <param name="factory">Фабрика создания объектов классов обработчиков запросов облака.</param>
        /// <remarks>
        /// Получаются все классы с методами, которые имеют аттрибут <see cref="CloudOperationAttribute" />.
        /// Если фабрика запросов не передаётся, то будут вызваны их public конструкторы без параметров.
        /// </remarks>
        public void Register(ICloudServiceFactory factory = null)
        {
            PluginContext.Log.Info("Start register CloudOperations.");

            var bindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // Static and non-public methods are collected as well, so that RegisterService can
            // reject them with an explicit error instead of skipping them. Types with no marked
            // method are dropped here.
            var services = Assembly.GetCallingAssembly().GetTypes()
                .Select(type => (Type: type, Operations: type.GetMethods(bindingFlags).Where(x => x.GetCustomAttribute<CloudOperationAttribute>() != null).ToArray()))
                .Where(x => x.Operations.Length > 0).ToArray();

            // The uniqueness check runs before any instance is created or registered. Overloads
            // such as two Sync methods on OrderService both yield "OrderService_Sync" and fail.
            // Two types with the same short name in different namespaces also collide.
            var ambiguousOperationName = services
                .SelectMany(service => service.Operations.Select(operation => GetOperationName(service.Type, operation)))
                .GroupBy(x => x).FirstOrDefault(x => x.Count() > 1);
            if (ambiguousOperationName != null)
            {
                throw new InvalidOperationException($"Ambiguous cloud operation [cloudOperationName: \"{ambiguousOperationName.Key}\"]");
            }

            if (factory == null)
            {
                foreach (var service in services)
                {
                    var constructors = service.Type.GetConstructors(BindingFlags.Instance | BindingFlags.Public);
                    if (!constructors.Any(x => x.GetParameters().Length == 0))
                    {
                        throw new InvalidOperationException($"Cloud service must have a public constructor without parameters [cloudServiceName: \"{service.Type.Name}\"]");
                    }

                    var instance = Activator.CreateInstance(service.Type);
                    RegisterService(instance, service.Operations);
                }
            }
            else
            {
                // This throws unless the factory's runtime class has exactly one public instance
                // method with no parameters and one type argument. An explicitly implemented
                // CreateService is not public, so it is not found.
                var method = factory.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Single(x => x.GetParameters().Length == 0 && x.GetGenericArguments().Length == 1);
                foreach (var service in services)
                {
                    var generic = method.MakeGenericMethod(service.Type);
                    // If the factory returns null, RegisterService throws ArgumentNullException.
                    var instance = generic.Invoke(factory, null);
                    RegisterService(instance, service.Operations);
                }
            }

            PluginContext.Log.Info("Finish register CloudOperations.");
        }

        private void RegisterService(object service, MethodInfo[] operations)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            if (operations == null) throw new ArgumentNullException(nameof(operations));

            foreach (var operation in operations)
            {
                var operationName = GetOperationName(service.GetType(), operation);
                // The checks run per method, so a failure here leaves the operations registered
                // before it on the stack until Dispose.
                if (operation.IsStatic) throw new InvalidOperationException($"CloudOperationAttribute must be used only for non-static methods [cloudOperationName: \"{operationName}\"]");
                if (!operation.IsPublic) throw new InvalidOperationException($"CloudOperationAttribute must be used only for public methods [cloudOperationName: \"{operationName}\"]");

                var parameters = operation.GetParameters();
                if (parameters.Length > 1) throw new InvalidOperationException($"Cloud operation can have maximum 1 parameter [cloudOperationName: \"{operationName}\"]");
                // Only void or the non-generic Task type pass. Task<T> is rejected because its
                // type is not exactly Task.
                if (operation.ReturnType != typeof(void) && operation.ReturnType != typeof(System.Threading.Tasks.Task)) throw new InvalidOperationException($"Cloud operation cannot have return values [cloudOperationName: \"{operationName}\"]");

                var requestType = parameters.SingleOrDefault()?.ParameterType;
                // A returned Task is waited on with GetResult, which blocks the calling thread
                // until the method completes.
                RegisterOperation(operationName, requestType, request => (operation.Invoke(service, requestType != null ? new[] { request } : null) as System.Threading.Tasks.Task)?.GetAwaiter().GetResult());
            }
        }

        private void RegisterOperation(string operationName, Type requestType, Action<object> callback)
        {
            if (operationName == null) throw new ArgumentNullException(nameof(operationName));
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            const string serviceName = "braratroCloud";
            var disposable = PluginContext.Operations.RegisterExternalOperation<string, string>(serviceName, operationName, Func);
            disposables.Push(disposable);

            PluginContext.Log.Info($"CloudOperation registered successfully: [ServiceName: {serviceName}, OperationName: {operationName}]");

            // Only the request body is used from the incoming tuple. The response is always null.
            string Func((string CloudOperationRequestBody, string TerminalSN, int Timeout, Guid CorrelationId) x)
            {
                // An empty or whitespace body, or a method with no parameter, yields a null
                // request. For a value-type parameter, Invoke then passes that type's default
                // value.
                var request = requestType != null && !string.IsNullOrWhiteSpace(x.CloudOperationRequestBody) ? JsonConvert.DeserializeObject(x.CloudOperationRequestBody, requestType) : null;
                callback(request);
                return null;
            }
        }

        private static string GetOperationName(Type serviceType, MethodInfo operation)
        {
            if (serviceType == null) throw new ArgumentNullException(nameof(serviceType));
            if (operation == null) throw new ArgumentNullException(nameof(operation));

            // For example, method Sync on type OrderService yields "OrderService_Sync".
            return $"{serviceType.Name}_{operation.Name}";
        }
        #endregion

        #region IDisposable members

        /// <inheritdoc />
        public void Dispose()
        {
            while (disposables.Any())
            {
                var disposable = disposables.Pop();

                try
                {
                    // A RemotingException is ignored so that the remaining handles are still
                    // released. Any other exception stops the loop and leaves the remaining
                    // handles on the stack.
                    disposable.Dispose();
                }
                catch (RemotingException)
                {
                    //Игнорируем ошибку удалённого вызова при освобождении.
                }
            }
        }
        #endregion
    }
}
