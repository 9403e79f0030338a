using System.Runtime.Serialization;

namespace Brarovo.Front.Api.DigitalSignage.Services.Contracts
{
    /// <summary>
    /// Объект скриншота плагина для передачи на сервер.
    /// </summary>
    [DataContract]
    public class PluginScreenshotDto
    {
        /// <summary>Идентификатор скриншота</summary>
        [DataMember(Name = "id", IsRequired = true)]
        public string Id { get; set; }

        /// <summary>Ссылка на скриншот</summary>
        [DataMember(Name = "screenshotUrl", IsRequired = true)]
        public string ScreenshotUrl { get; set; }

        /// <summary>Дата создания скриншота</summary>
        [DataMember(Name = "screenshotAt", IsRequired = true)]
        public string ScreenshotAt { get; set; }

        /// <summary>Разрешение</summary>
        [DataMember(Name = "resolution")]
        public string Resolution { get; set; }
    }
}
