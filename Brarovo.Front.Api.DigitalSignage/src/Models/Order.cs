/*
 * Holds an order as shown to the customer: id, number, the item list, totals before and after
 * corrections, and the discount, increase, prepayment and change amounts as preformatted prices.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Models
{
	public class Order
	{
		public Guid Id { get; }
		public int Number { get; }
		public Price Discount { get; set; } 
		public Price Increase { get; set; }
		public Price Prepayment { get; set; }
		public Price SumBeforeCorrections { get; set; } 
		public Price SumAfterCorrections { get; set; } 
		public Price ChangeSum { get; set; }
		public OrderItem[] Items { get; }
		public string Comment { get; set; }

		/// <summary>
		/// Every price except the change sum, and the item array, must be non-null here; the
		/// comment may be null, and the settable price properties are not rechecked after
		/// construction.
		/// </summary>
		public Order(
			Guid id,
			int number,
			Price discount,
			Price increase,
			Price prepayment,
			Price sumBeforeCorrections,
			Price sumAfterCorrections,
			Price changeSum,
			OrderItem[] items,
			string comment)
		{
			Id = id;
			Number = number;
			Discount = discount ?? throw new ArgumentNullException(nameof(discount));
			Increase = increase ?? throw new ArgumentNullException(nameof(increase));
			Prepayment = prepayment ?? throw new ArgumentNullException(nameof(prepayment));
			SumBeforeCorrections = sumBeforeCorrections ?? throw new ArgumentNullException(nameof(sumBeforeCorrections));
			SumAfterCorrections = sumAfterCorrections ?? throw new ArgumentNullException(nameof(sumAfterCorrections));
			ChangeSum = changeSum;
			Items = items ?? throw new ArgumentNullException(nameof(items));
			Comment = comment;
		}
	}
}
