/*
 * Holds a license state and its date strings, and decides expiry by parsing those strings in two
 * fixed invariant-culture formats.
 */
using System;
using System.Globalization;

namespace Brarovo.Front.Api.DigitalSignage.Models
{
	public class License
	{
		public string State { get; set; }
		public string GraceDate { get; set; }
		public string ExpiredDate { get; set; }

		// Проверяем что время не вышло
		public bool IsExpired
		{
			// The grace date wins when it parses and the expiry date is used only otherwise; a
			// license with neither date parseable never counts as expired.
			get
			{
				var now = DateTime.Now;
				if (TryParseDate(GraceDate, out var grace))
				{
					return now > grace;
				}
				if (TryParseDate(ExpiredDate, out var exp))
				{
					return now > exp;
				}
				return false;
			}
		}
		public bool IsActive => State == "active";

		private static bool TryParseDate(string value, out DateTime result)
		{
			result = default;
			if (string.IsNullOrWhiteSpace(value))
				return false;

			return DateTime.TryParseExact(
				value,
				DateFormats,
				CultureInfo.InvariantCulture,
				DateTimeStyles.None,
				out result);
		}

		private static readonly string[] DateFormats = new[]
		{
			"yyyy-MM-dd HH:mm:ss",
			"yyyy-MM-dd"
		};
	}
}
