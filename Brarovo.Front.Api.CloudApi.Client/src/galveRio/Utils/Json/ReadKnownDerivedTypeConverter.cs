/*
 * Newtonsoft converter that reads a JSON object declared as a base type into the derived type
 * chosen by its type-name property. It only reads, and it applies to types whose own,
 * non-inherited attributes appear in KnownDerivedTypeCache.
 */
using System;
using System.Linq;
using galveRio.Common.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace galveRio.Utils.Json
{
	internal class ReadKnownDerivedTypeConverter : JsonConverter
	{
		public override bool CanRead => true;

		public override bool CanWrite => false;

		public override bool CanConvert(Type objectType)
		{
			return KnownDerivedTypeCache.Instance.Get(objectType, false) != null;
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Uses inherit false, the same flag as CanConvert, so both see the same cache entry.
			var knownDerivedTypesInfo = KnownDerivedTypeCache.Instance.Get(objectType, false);
			if (knownDerivedTypesInfo == null)
			{
				throw new NullReferenceException(nameof(knownDerivedTypesInfo));
			}

			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			var obj = JObject.Load(reader);

			string typeName = null;
			// The type-name property is removed after it is read, so ToObject sees only the rest.
			// Example: {"kind":"a","x":1} with TypeNameProperty "kind" selects TypeName "a" and
			// deserializes {"x":1}.
			if (obj.TryGetValue(knownDerivedTypesInfo.Value.TypeNameProperty, out var token))
			{
				typeName = token.Value<string>();
				obj.Remove(knownDerivedTypesInfo.Value.TypeNameProperty);
			}

			// When the name is missing or matches nothing, the attribute marked IsDefault is used;
			// with neither available, NotSupportedException is thrown.
			var attribute = knownDerivedTypesInfo.Value.Attributes.FirstOrDefault(x => x.TypeName == typeName)
				?? knownDerivedTypesInfo.Value.Attributes.FirstOrDefault(x => x.IsDefault);
			if (attribute == null)
			{
				throw new NotSupportedException($"KnowDerivedTypeAttribute with name \"{typeName ?? "<empty>"}\" is not supported.");
			}
			var knownType = attribute.Type;

			// Uses the caller's serializer, so its settings and converters also apply to the
			// derived type.
			return obj.ToObject(knownType, serializer);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
