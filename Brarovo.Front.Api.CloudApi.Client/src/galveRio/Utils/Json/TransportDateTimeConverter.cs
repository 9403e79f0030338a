using System;
using System.Globalization;
using Newtonsoft.Json;

namespace galveRio.Utils.Json
{
	/// <summary>
	/// Передаёт дату и время в формате ISO 8601 с сохранением вида (Utc, Local, Unspecified)
	/// </summary>
	internal class TransportDateTimeConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			return reader.Value is DateTime dateTime
				? dateTime
				: DateTime.Parse((string)reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			writer.WriteValue(((DateTime)value).ToString("O", CultureInfo.InvariantCulture));
		}
	}
}
