/*
 * Describes the status reply for a request, with its id, a status string, a message and an untyped
 * data value.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Cloud
{
    /// <summary>
    /// Всё, что связано с ResponseCloudClasses
    /// </summary>
    public class StatusResponseCloud
    {
        [JsonProperty("requestId")]
        public string RequestId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// With NullValueHandling.Include, a null Data is still written as "data": null, so the key
        /// is always present in the output.
        /// </summary>
        [JsonProperty("data", NullValueHandling = NullValueHandling.Include)]
        public object Data { get; set; }
    }
}
