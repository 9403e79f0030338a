using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace galveRio.Utils.Json
{
	/// <summary>
	/// Пишет объект производного типа вместе с его именем, которое читает <see cref="ReadKnownDerivedTypeConverter"/>
	/// </summary>
	internal class WriteKnownDerivedTypeConverter : JsonConverter
	{
		public override bool CanRead => false;

		public override bool CanWrite => true;

		public override bool CanConvert(Type objectType)
		{
			return KnownDerivedTypeCache.Instance.Get(objectType, true) != null;
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var type = value.GetType();
			var knownDerivedTypesInfo = KnownDerivedTypeCache.Instance.Get(type, true).Value;
			var attribute = knownDerivedTypesInfo.Attributes.FirstOrDefault(x => x.Type == type)
				?? throw new NotSupportedException($"KnowDerivedTypeAttribute for type \"{type.FullName}\" is not found.");

			writer.WriteStartObject();
			writer.WritePropertyName(knownDerivedTypesInfo.TypeNameProperty);
			writer.WriteValue(attribute.TypeName);
			var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(type);
			foreach (var property in contract.Properties.Where(x => !x.Ignored && x.Readable))
			{
				writer.WritePropertyName(property.PropertyName);
				serializer.Serialize(writer, property.ValueProvider.GetValue(value));
			}
			writer.WriteEndObject();
		}
	}
}
