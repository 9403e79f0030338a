/*
 * Response body reporting a state string under the JSON key "state".
 */
using Newtonsoft.Json;

public class ActivateSystemResponse
{
    [JsonProperty("state")]
    public string State { get; set; }
}
