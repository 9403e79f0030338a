using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Brarovo.Front.Api.CourierTimeReturn.Core.SimpleIoC
{
    /// <summary>
    /// Простой контейнер: каждый запрос создаёт новый экземпляр.
    /// </summary>
    public sealed class ContainerService : IContainer, IScope
    {
        private readonly ConcurrentDictionary<Type, RegisteredType> registrations = new ConcurrentDictionary<Type, RegisteredType>();

        private ContainerService()
        {
        }

        /// <summary>
        /// Общий контейнер.
        /// </summary>
        public static ContainerService Instance { get; } = new ContainerService();

        /// <inheritdoc />
        public IRegisteredType Register(Type type, Type implementation)
        {
            return Register(type, () => Create(implementation));
        }

        /// <inheritdoc />
        public IRegisteredType Register(Type type, Func<object> factory)
        {
            // A second registration of the same type replaces the first.
            var registeredType = new RegisteredType(factory);
            registrations[type] = registeredType;
            return registeredType;
        }

        /// <inheritdoc />
        public object GetService(Type type)
        {
            RegisteredType registeredType;
            if (!registrations.TryGetValue(type, out registeredType))
                throw new InvalidOperationException(string.Format("Type {0} is not registered.", type));
            return registeredType.Factory();
        }

        private object Create(Type implementation)
        {
            // The public constructor with the most parameters is used; its parameters are resolved
            // from this container.
            var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => GetService(p.ParameterType)).ToArray());
        }

        /// <summary>
        /// Регистрация: фабрика экземпляров.
        /// </summary>
        private sealed class RegisteredType : IRegisteredType
        {
            public RegisteredType(Func<object> factory)
            {
                Factory = factory;
            }

            public Func<object> Factory { get; }
        }
    }
}
