using System;

namespace Brarovo.Front.Api.CourierTimeReturn.Core.SimpleIoC
{
    /// <summary>
    /// Контейнер, в котором регистрируются типы.
    /// </summary>
    public interface IContainer
    {
        /// <summary>
        /// Регистрирует реализацию <paramref name="implementation"/> для типа <paramref name="type"/>.
        /// </summary>
        IRegisteredType Register(Type type, Type implementation);

        /// <summary>
        /// Регистрирует фабрику для типа <paramref name="type"/>.
        /// </summary>
        IRegisteredType Register(Type type, Func<object> factory);
    }
}
