/*
 * Defines the JSON shape for a punch payload: a required subRequestId and a required uniqueId,
 * which is sent as a quoted string and parsed to an int.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;


namespace Brarovo.Front.Api.TimeRecorderPlugin.Cloud
{
    public class PunchCloudClass
    {
        [JsonProperty("subRequestId", Required = Required.Always)]
        public string SubRequestId { get; set; }

        [JsonProperty("uniqueId", Required = Required.Always), JsonConverter(typeof(ParseStringToIntConverter))]
        public int? UniqueId { get; set; }
    }
}
