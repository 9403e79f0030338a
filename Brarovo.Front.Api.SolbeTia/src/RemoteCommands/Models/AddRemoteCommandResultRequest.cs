using Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums;
using System;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Models
{
    /// <summary>
    /// Класс запрос добавления результата выполнения команды
    /// </summary>
    public class AddRemoteCommandResultRequest
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="executeResult"></param>
        public AddRemoteCommandResultRequest(RemoteCommandExecuteResult executeResult)
        {
            if (executeResult == null)
            {
                throw new ArgumentNullException(nameof(executeResult));
            }

            Result = executeResult.Result;
            Description = executeResult.Description;
        }

        /// <summary>
        /// Результат выполнения
        /// </summary>
        [Newtonsoft.Json.JsonProperty("result")]
        public RemoteCommandResult Result { get; set; }

        /// <summary>
        /// Описание результата выполнения
        /// </summary>
        [Newtonsoft.Json.JsonProperty("description")]
        public string Description { get; set; }
    }
}
