/*
 * Defines the JSON shape for employee card payloads: a required subRequestId and a required
 * cardId, which travels as a quoted string and is parsed to an int.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Cloud
{
    [PublicAPI]
    public class CardCloudClass
    {
        [JsonProperty("subRequestId", Required = Required.Always)]
        public string SubRequestId { get; set; }

        [JsonProperty("cardId", Required = Required.Always), JsonConverter(typeof(ParseStringToIntConverter))]
        public int? CardId { get; set; }
    }
}
