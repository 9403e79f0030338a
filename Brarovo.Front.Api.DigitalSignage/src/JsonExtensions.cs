/*
 * Shared Newtonsoft.Json settings and helpers. The static constructor configures one settings
 * instance (camel-case names, indented output, default values omitted) and builds a serializer
 * from it. Each ToJson/FromJson helper goes through those same settings. Initialize is public, so
 * other settings objects, such as the MVC JSON formatter settings in Startup, receive the same
 * defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Text;

namespace Brarovo.Front.Api.DigitalSignage
{
    public static class JsonExtensions
    {
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
        private static readonly JsonSerializer jsonSerializer;

        static JsonExtensions()
        {
            Initialize(jsonSettings);
            jsonSerializer = JsonSerializer.Create(jsonSettings);
        }

        public static void Initialize(this JsonSerializerSettings settings)
        {
            settings.SetupDefaults();
            ApplyConverters(settings);
        }

        internal static void SetupDefaults(this JsonSerializerSettings settings)
        {
            // With CamelCaseNamingStrategy(false, false), dictionary keys and names given
            // explicitly by JsonProperty keep their case; only the other property names are
            // camel-cased.
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver
            {
                IgnoreSerializableInterface = true,
                NamingStrategy = new CamelCaseNamingStrategy(false, false)
            };
            settings.Formatting = Formatting.Indented;
            // Members holding their type's default are left out of the output, for example null
            // strings, 0 and Guid.Empty.
            settings.DefaultValueHandling = DefaultValueHandling.Ignore;
        }

        private static void ApplyConverters(JsonSerializerSettings settings)
        {
        }

        public static string ToJson<T>(this T value)
        {
            return JsonConvert.SerializeObject(value, jsonSettings);
        }

        public static T FromJson<T>(this string value)
        {
            return JsonConvert.DeserializeObject<T>(value, jsonSettings);
        }

        public static object FromJson(this string value)
        {
            return JsonConvert.DeserializeObject(value, jsonSettings);
        }

        public static object FromJson(this string value, Type type)
        {
            return JsonConvert.DeserializeObject(value, type, jsonSettings);
        }

        /// <summary>
        /// The bytes are decoded as UTF-8 before parsing.
        /// </summary>
        public static T FromJson<T>(this byte[] value)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(value), jsonSettings);
        }

        public static object FromJson(this byte[] value)
        {
            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(value), jsonSettings);
        }

        /// <summary>
        /// Converts an object to another type by a round trip through a JObject with the shared
        /// serializer; JObject.FromObject throws if the value does not serialize to a JSON object,
        /// for example an array or a number.
        /// </summary>
        public static T FromJsonObject<T>(this object value)
        {
            return JObject.FromObject(value, jsonSerializer).ToObject<T>(jsonSerializer);
        }
    }
}
