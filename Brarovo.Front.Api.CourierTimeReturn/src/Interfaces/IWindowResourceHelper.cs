namespace Brarovo.Front.Api.CourierTimeReturn.Interfaces
{
    /// <summary>
    /// Поиск ресурсов окна.
    /// </summary>
    public interface IWindowResourceHelper
    {
        /// <summary>
        /// Ищет ресурс по ключу; null, если ресурс не найден.
        /// </summary>
        object FindResource(object key);
    }
}
