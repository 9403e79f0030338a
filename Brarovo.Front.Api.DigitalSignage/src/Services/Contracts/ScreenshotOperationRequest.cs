using System.Runtime.Serialization;

namespace Brarovo.Front.Api.DigitalSignage.Services.Contracts
{
    /// <summary>
    /// Параметры универсальной операции со скриншотами плагина.
    /// </summary>
    [DataContract]
    public class ScreenshotOperationRequest
    {
    }
}
