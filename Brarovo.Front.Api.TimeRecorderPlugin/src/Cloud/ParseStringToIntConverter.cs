/*
 * Newtonsoft.Json converter for int and int? values that travel as JSON strings. Reading takes the
 * token as a string and parses it to an int. Writing turns the int back into a quoted string. A
 * JSON null maps to a C# null in both directions.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Cloud
{
    [PublicAPI]
    public class ParseStringToIntConverter : JsonConverter
    {
        public override bool CanConvert(Type t)
        {
            return t == typeof(int) || t == typeof(int?);
        }

        /// <summary>
        /// A null token returns null before parsing. Anything else goes through int.TryParse with
        /// the current culture, so "42" gives 42 and " -5 " gives -5. Input such as "4x", or
        /// "99999999999" which overflows Int32, throws a plain Exception instead of a
        /// JsonSerializationException.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            if (int.TryParse(value, out var l))
            {
                return l;
            }

            throw new Exception("Cannot unmarshal type int");
        }

        /// <summary>
        /// This is the inverse of ReadJson. For example, 42 is written as "42" and null is written
        /// as JSON null, so a value round-trips through ReadJson unchanged.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }

            var value = (int)untypedValue;
            serializer.Serialize(writer, value.ToString());
        }
    }
}
