/*
 * Pairs a bare amount string, which may be null, with its currency-formatted form, which the
 * constructor requires.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Models
{
	public class Price
	{
		public string Value { get; }
		public string ValueWithCurrency { get; }

		public Price(string value, string valueWithCurrency)
		{
			if (valueWithCurrency == null)
			{
				throw new ArgumentNullException(nameof(valueWithCurrency));
			}

			Value = value;
			ValueWithCurrency = valueWithCurrency;
		}
	}
}
