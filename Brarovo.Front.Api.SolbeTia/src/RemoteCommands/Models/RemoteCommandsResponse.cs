using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Models
{
    /// <summary>
    /// Класс ответ получения списка команд
    /// </summary>
    public class RemoteCommandsResponse
    {
        /// <summary>
        /// Список команд
        /// </summary>
        [Newtonsoft.Json.JsonProperty("commands")]
        public List<RemoteCommandResponse> Commands { get; set; }
    }

    /// <summary>
    /// Класс ответ получения команды
    /// </summary>
    public class RemoteCommandResponse
    {
        /// <summary>
        /// Идентификатор команды
        /// </summary>
        [Newtonsoft.Json.JsonProperty("commandId")]
        public Guid CommandId { get; set; }

        /// <summary>
        /// Дата и время создания на сервере в формате ISO 8601
        /// </summary>
        [Newtonsoft.Json.JsonProperty("createdUtcDateTime")]
        public DateTime CreatedUtcDateTime { get; set; }

        /// <summary>
        /// Тип команды
        /// </summary>
        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Параметры команды
        /// </summary>
        [Newtonsoft.Json.JsonProperty("parameters")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
