/*
 * Order snapshot with no logic: status, lists of items and discounts, decimal totals, table
 * number, order id, creation and close times kept as strings, integer service and tips, unpaid
 * amount, table Guids, a TimeSpan duration, a reserve flag and an untyped waiter. Lists stay null
 * until they are assigned.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SolbeTia.models
{
    public class Order
    {
        public string status { get; set; }
        public List<Item> items { get; set; }
        public List<Discount> discounts { get; set; }
        public decimal total { get; set; }
        public decimal sum { get; set; }
        public string tableNumber { get; set; }
        public int number { get; set; }
        public string orderId { get; set; }
        public string createdAt { get; set; }
        public string closeTime { get; set; }
        public int service { get; set; }
        public int tips { get; set; }
        public decimal unPaid { get; set; }
        public IEnumerable<Guid> tables { get; set; }
        public TimeSpan duration { get; set; }
        public bool isReserve { get; set; }
        public object waiter { get; set; }
    }
}
