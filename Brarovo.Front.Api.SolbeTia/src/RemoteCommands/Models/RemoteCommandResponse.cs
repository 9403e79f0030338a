/*
 * Holds one remote command read from JSON: its id, its creation time in UTC, a type string, and
 * flat string parameters that command classes such as GetLogCommand look up by key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Models
{
    public class RemoteCommandResponse
    {
        [JsonProperty("commandId")]
        public Guid CommandId { get; set; }
        
        [JsonProperty("createdUtcDateTime")]
        public DateTime CreatedUtcDateTime { get; set; }
        
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("parameters")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
