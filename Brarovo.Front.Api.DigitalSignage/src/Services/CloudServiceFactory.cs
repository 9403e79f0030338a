/*
 * Hands out services by type from an injected IServiceProvider. Because it implements
 * ICloudServiceFactory, callers can ask for a service without holding the provider itself.
 */
using System;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    /// <summary>
    /// Фабрика для создания сервисов Cloud.
    /// </summary>
    public class CloudServiceFactory : ICloudServiceFactory
    {
        /// <summary>
        /// Создаёт экземпляр фабрики.
        /// </summary>
        /// <param name="serviceProvider">Провайдер сервисов для создания объектов</param>
        /// <exception cref="ArgumentNullException">Параметр serviceProvider равен null</exception>
        public CloudServiceFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        /// <summary>
        /// Создаёт сервис по указанному типу.
        /// </summary>
        /// <typeparam name="T">Тип сервиса для создания</typeparam>
        /// <returns>Экземпляр сервиса или null, если тип не найден</returns>
        public T CreateService<T>()
        {
            // The result of GetService is cast directly. For a value type T, a missing service
            // makes the cast throw. An object of some other type throws InvalidCastException.
            return (T)this.serviceProvider.GetService(typeof(T));
        }

        private readonly IServiceProvider serviceProvider;
    }
}
