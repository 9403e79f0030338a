using System;

namespace Brarovo.Front.Api.DigitalSignage.Models
{
	/// <summary>
	/// Доменный объект: модификатор орер-айтема.
	/// </summary>
	public class Modifier
	{
		/// <summary>
		/// Название модификатора.
		/// </summary>
		public string Name { get; }
		/// <summary>
		/// Итоговая цена модификатора (с учётом количества).
		/// </summary>
		public decimal Price { get; }
		/// <summary>
		/// Количество.
		/// </summary>
		public decimal Amount { get; }

		/// <summary>
		/// Price is the total for all units, not the price per unit. The name is required.
		/// </summary>
		public Modifier(string name, decimal price, decimal amount)
		{
			Name = name ?? throw new ArgumentNullException(nameof(name));
			Price = price;
			Amount = amount;
		}
	}
}
