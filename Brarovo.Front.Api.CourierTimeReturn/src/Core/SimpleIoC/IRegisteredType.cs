namespace Brarovo.Front.Api.CourierTimeReturn.Core.SimpleIoC
{
    /// <summary>
    /// Регистрация типа в контейнере.
    /// </summary>
    public interface IRegisteredType
    {
    }
}
