/*
 * Json.NET converter that reads an item object, checks its type property, and deserializes it as
 * CompoundItem when that equals Compound in any letter case, otherwise as a plain Item. CanWrite
 * is false, so Json.NET writes items with its default output.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class ItemConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(Item).IsAssignableFrom(objectType);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            // Loading into a JObject lets the type be read before the target class is chosen. A
            // missing type falls back to Item.
            JObject jsonObject = JObject.Load(reader);
            string? type = jsonObject["type"]?.Value<string>();

            if (string.Equals(type, Item.CompoundType, StringComparison.OrdinalIgnoreCase))
            {
                return jsonObject.ToObject<CompoundItem>(serializer);
            }
            else
            {
                return jsonObject.ToObject<Item>(serializer);
            }
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value, value.GetType());
        }
    }
}
