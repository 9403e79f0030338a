/*
 * Request body carrying the configuration id, read from the JSON key "configurationId".
 */
using Newtonsoft.Json;
using System;

public class ActivateSystemRequest
{
    [JsonProperty("configurationId")]
    public Guid ConfigurationId { get; set; }
}
