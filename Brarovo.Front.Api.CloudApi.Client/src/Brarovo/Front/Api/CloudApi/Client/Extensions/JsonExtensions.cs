using System;
using galveRio.Utils;

namespace Brarovo.Front.Api.CloudApi.Client.Extensions
{
	/// <summary>
	/// Вспомогательный класс для работы с Json
	/// </summary>
	public static class JsonExtensions
	{
		/// <summary>
		/// Десериализует строку Json в объект указанного типа
		/// </summary>
		/// <typeparam name="T">Тип десериализуемого объекта</typeparam>
		/// <param name="value">Строка Json</param>
		/// <returns>Результат десериализации</returns>
		public static T FromJson<T>(this string value) => galveRio.Utils.JsonExtensions.FromJson<T>(value);

		/// <summary>
		/// Десериализует строку Json в объект.
		/// </summary>
		/// <param name="value">Строка Json</param>
		/// <param name="type">Тип для десериализации.</param>
		/// <returns>Результат десериализации</returns>
		public static object FromJson(this string value, Type type) => galveRio.Utils.JsonExtensions.FromJson(value, type);
	}
}
