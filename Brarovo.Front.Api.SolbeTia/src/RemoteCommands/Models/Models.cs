/*
 * Wire models for the command endpoints. The polled response wraps the command list under
 * "commands". The result request copies the status and description out of an execute result so
 * that it can be posted as JSON with the names "result" and "description".
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Models
{
    public class RemoteCommandsResponse
    {
        [JsonProperty(PropertyName = "commands")]
        public List<RemoteCommandResponse> Commands { get; set; }
    }
	
    /// <summary>
    /// Отправить результат выполнения команды
    /// </summary>
    public class AddRemoteCommandResultRequest
    {
        public AddRemoteCommandResultRequest(RemoteCommandExecuteResult executeResult)
        {
            // A null input throws here, so every request built this way carries a status.
            if (executeResult == null)
            {
                throw new ArgumentNullException(nameof(executeResult));
            }
            Result = executeResult.Result;
            Description = executeResult.Description;
        }

        ///<summary>
        /// Результат выполнения команды
        ///</summary>
        [JsonProperty("result")]
        public RemoteCommandResult Result { get; set; }

        /// <summary>
        /// Комментарий к выполнению, например, в случае неуспешного выполнения команды
        /// нужно указать причину невыполнения
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
