using System.Runtime.Serialization;

namespace Brarovo.Front.Api.DigitalSignage.Services.Contracts
{
    /// <summary>
    /// Контракт запроса на сохранение скриншота плагина.
    /// </summary>
    [DataContract]
    public class SaveScreenshotRequest
    {
        /// <summary>Идентификатор экрана</summary>
        [DataMember(Name = "screenshotId")]
        public string ScreenshotId { get; set; }

        /// <summary>Скриншот экрана</summary>
        [DataMember(Name = "screenshot", IsRequired = true)]
        public string Screenshot { get; set; }

        /// <summary>Разрешение скриншота</summary>
        [DataMember(Name = "resolution", IsRequired = true)]
        public string Resolution { get; set; }
    }
}
