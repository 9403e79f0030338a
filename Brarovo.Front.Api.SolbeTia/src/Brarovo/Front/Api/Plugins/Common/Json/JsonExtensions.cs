/*
 * Serializes a value to JSON for the log.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Plugins.Common.Json
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value) =>
            JsonConvert.SerializeObject(value, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
    }
}
