namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Фабрика сервисов облака плагина.
    /// </summary>
    public interface ICloudServiceFactory
    {
        /// <summary>
        /// Создать объект сервиса облака.
        /// </summary>
        /// <typeparam name="T">Тип сервиса облака.</typeparam>
        T CreateService<T>();
    }
}
