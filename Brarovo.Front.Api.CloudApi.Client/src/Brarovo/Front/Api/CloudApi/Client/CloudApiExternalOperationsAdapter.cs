using Brarovo.Front.Api.Data.Organization;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Адаптер между CloudApi-клиентом и api внешних операций
    /// PluginContext.Operations. Реализует ICloudApiExternalOperations поверх публичных
    /// методов PluginContext.Operations.
    /// </summary>
    internal class CloudApiExternalOperationsAdapter : Brarovo.Front.Api.CloudApi.Client.ICloudApiExternalOperations
    {
        /// <summary>
        /// Вызывает внешнюю операцию с маршрутизацией через главный терминал группы хоста.
        /// Если операция зарегистрирована на хостовом терминале, передаёт null → вызов локально.
        /// </summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(
            int pluginModuleId,
            string serviceName,
            string operationName,
            TRequest request,
            SerializationBinder binder = null)
        {
            return PluginContext.Operations.CallExternalOperation<TRequest, TResponse>(
                pluginModuleId,
                serviceName,
                operationName,
                request,
                ResolveTargetTerminal(pluginModuleId, serviceName, operationName),
                binder,
                null);
        }

        private static ITerminal ResolveTargetTerminal(int pluginModuleId, string serviceName, string operationName)
        {
            if (IsRegisteredOnHostTerminal(pluginModuleId, serviceName, operationName))
            {
                return null;
            }

            return PluginContext.Operations.GetHostTerminalsGroup()?.MainTerminal;
        }

        private static bool IsRegisteredOnHostTerminal(int pluginModuleId, string serviceName, string operationName)
        {
            var operations = PluginContext.Operations.GetExternalOperations();
            if (operations == null)
            {
                return false;
            }

            return operations.Any(op =>
                op.Item1 == pluginModuleId &&
                string.Equals(op.Item2, serviceName, StringComparison.Ordinal) &&
                string.Equals(op.Item3, operationName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Регистрирует внешнюю операцию. Обработчик получает только request
        /// из кортежа (TRequest, string, int, Guid).
        /// </summary>
        public IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<TRequest, TResponse> handler)
        {
            return PluginContext.Operations.RegisterExternalOperation<TRequest, TResponse>(
                serviceName,
                operationName,
                tuple => handler(tuple.Item1),
                null,
                null);
        }
    }
}
