using System;
using System.Text;
using galveRio.Utils.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace galveRio.Utils
{
	/// <summary>
	/// Вспомогательный класс для работы с Json
	/// </summary>
	static class JsonExtensions
	{
		private static readonly JsonSerializerSettings jsonSettings;
		private static readonly JsonSerializer jsonSerializer;

		static JsonExtensions()
		{
			jsonSettings = new JsonSerializerSettings();
			jsonSettings.Initialize();
			jsonSerializer = JsonSerializer.Create(jsonSettings);
		}

		/// <summary>
		/// Устанавливает настройки сериализации для <paramref name="settings"/>
		/// </summary>
		/// <param name="settings">Параметры сериализации</param>
		public static void Initialize(this JsonSerializerSettings settings)
		{
			settings.SetupDefaults();
			settings.ApplyConverters();
		}

		internal static void SetupDefaults(this JsonSerializerSettings settings)
		{
			settings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver
			{
				NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy(false, false),
				IgnoreSerializableInterface = true
			};
			settings.Formatting = Formatting.Indented;
			settings.Converters.Add(new TransportDateTimeConverter());
			settings.DefaultValueHandling = DefaultValueHandling.Populate;
		}

		private static void ApplyConverters(this JsonSerializerSettings settings)
		{
			settings.Converters.Add(new ReadKnownDerivedTypeConverter());
			settings.Converters.Add(new WriteKnownDerivedTypeConverter());
		}

		/// <summary>
		/// Сериализует объект <paramref name="value"/> в строку Json.
		/// </summary>
		/// <typeparam name="T">Тип сериализуемого объекта</typeparam>
		/// <param name="value">Сериализуемый объект</param>
		/// <returns>Результат сериализации</returns>
		public static string ToJson<T>(this T value)
		{
			return JsonConvert.SerializeObject(value, jsonSettings);
		}

		/// <summary>
		/// Десериализует строку Json в объект указанного типа
		/// </summary>
		/// <typeparam name="T">Тип десериализуемого объекта</typeparam>
		/// <param name="value">Строка Json</param>
		/// <returns>Результат десериализации</returns>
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
		/// Десериализует строку Json в объект указанного типа
		/// </summary>
		/// <typeparam name="T">Тип десериализуемого объекта</typeparam>
		/// <param name="value">Строка Json</param>
		/// <returns>Результат десериализации</returns>
		public static T FromJson<T>(this byte[] value)
		{
			return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(value), jsonSettings);
		}

		public static object FromJson(this byte[] value)
		{
			return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(value), jsonSettings);
		}

		/// <summary>
		/// Десериализует строку Json в объект указанного типа
		/// </summary>
		/// <typeparam name="T">Тип десериализуемого объекта</typeparam>
		/// <param name="value">Строка Json</param>
		/// <returns>Результат десериализации</returns>
		public static T FromJsonObject<T>(this object value)
		{
			return JObject.FromObject(value, jsonSerializer).ToObject<T>(jsonSerializer);
		}
	}
}
