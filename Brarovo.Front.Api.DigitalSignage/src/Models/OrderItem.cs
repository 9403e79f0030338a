/*
 * One order line: a required name, the amount as text, an optional price and product id, and a
 * nesting depth.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Models
{
	public class OrderItem
	{
		public Guid Id { get; }
		public string Name { get; }
		public string Amount { get; }
		public Price Price { get; }
		public int Depth { get; }
		public Guid? ProductId { get; }

		public OrderItem(
			Guid id,
			string name,
			decimal? amount = null, 
			Price price = null,
			int depth = 0,
			Guid? productId = null)
		{
			Id = id;
			Name = name ?? throw new ArgumentNullException(nameof(name));
			// The decimal becomes text in the current culture, and a null amount stays null.
			Amount = amount?.ToString();
			Price = price ?? null;
			Depth = depth;
			ProductId = productId;
		}

		/// <summary>
		/// Leaves Id as Guid.Empty and fixes the depth at 1.
		/// </summary>
		public OrderItem(string name, string amount)
		{
			Name = name ?? throw new ArgumentNullException(nameof(name));
			Amount = amount?.ToString();
			Price = null;
			Depth = 1; 
		}
	}
}
