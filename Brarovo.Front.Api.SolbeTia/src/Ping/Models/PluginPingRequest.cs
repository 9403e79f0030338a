using System.Collections.Generic;
using System.Net.WebSockets;
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

namespace Brarovo.Front.Api.SolbeTia.Ping.Models
{
    public class PluginPingRequest : BaseReqRespModel
    {
        /// <summary>
        /// Состояние Плагина.
        /// </summary>
        [JsonProperty("state", DefaultValueHandling = DefaultValueHandling.Include)]
        public PluginState State { get; set; }
        
        /// <summary>
        /// Дополнительные параметры.
        /// </summary>
        [JsonProperty("parameters", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Dictionary<string, string> Parameters { get; set; }
    }

    public class PluginState
    {
        /// <summary>
        /// Состояние Плагина соединения по WebSocket.
        /// </summary>
        [JsonProperty("webSocket", DefaultValueHandling = DefaultValueHandling.Include)]
        public PluginWebSocketState WebSocket { get; set; }
    }

    public class PluginWebSocketState
    {
        /// <summary>
        /// Состояние. Описание состояний WebSocket в <seealso cref="WebSocketState"/>
        /// </summary>
        [JsonProperty("state", DefaultValueHandling = DefaultValueHandling.Include)]
        public WebSocketState State { get; set; }

        /// <summary>
        /// Дополнительные описание из UI.
        /// </summary>
        [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }
    }
}
