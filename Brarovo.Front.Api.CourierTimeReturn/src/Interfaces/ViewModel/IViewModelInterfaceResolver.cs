using System;

namespace Brarovo.Front.Api.CourierTimeReturn.Interfaces.ViewModel
{
    /// <summary>
    /// Определяет интерфейс view model, по которому ищется шаблон вью.
    /// </summary>
    public interface IViewModelInterfaceResolver
    {
        /// <summary>
        /// Возвращает интерфейс, реализованный типом view model <paramref name="viewModelType"/>.
        /// </summary>
        Type GetInterface(Type viewModelType);
    }
}
