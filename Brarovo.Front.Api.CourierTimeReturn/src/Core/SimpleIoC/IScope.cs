using System;

namespace Brarovo.Front.Api.CourierTimeReturn.Core.SimpleIoC
{
    /// <summary>
    /// Область, из которой получают зарегистрированные сервисы.
    /// </summary>
    public interface IScope
    {
        /// <summary>
        /// Возвращает экземпляр зарегистрированного типа <paramref name="type"/>.
        /// </summary>
        object GetService(Type type);
    }
}
