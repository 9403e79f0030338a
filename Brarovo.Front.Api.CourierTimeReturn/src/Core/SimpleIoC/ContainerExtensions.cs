/*
 * Generic shorthands that turn type arguments into the Type-based Register calls of IContainer,
 * and cast the result of IScope.GetService to the requested type.
 */
using System;

namespace Brarovo.Front.Api.CourierTimeReturn.Core.SimpleIoC
{
    public static class ContainerExtensions
    {
        public static IRegisteredType Register<T>(this IContainer container, Type type)
        {
            return container.Register(typeof(T), type);
        }

        public static IRegisteredType Register<TInterface, TImplementation>(this IContainer container)
            where TImplementation : TInterface
        {
            return container.Register(typeof(TInterface), typeof(TImplementation));
        }

        public static IRegisteredType Register<T>(this IContainer container, Func<T> factory)
        {
            // The typed factory is wrapped in a Func<object> to match the non-generic overload,
            // and it runs each time that wrapper is invoked.
            return container.Register(typeof(T), new Func<object>(() => factory()));
        }

        public static IRegisteredType Register<T>(this IContainer container)
        {
            return container.Register(typeof(T), typeof(T));
        }

        public static T Resolve<T>(this IScope scope)
        {
            // A result of the wrong type throws InvalidCastException; a null result gives null for
            // a reference type but throws for a value type.
            return (T)scope.GetService(typeof(T));
        }
    }
}
