/*
 * Order snapshot with identity, creation time, table, status, line items, discounts, totals,
 * service, tips, unpaid amount, duration, reserve flag and waiter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class Order
    {
        public string? orderId { get; set; }
        public string? createdAt { get; set; }
        public string? tableNumber { get; set; }
        public string? status { get; set; }
        public IEnumerable<Guid> tables { get; set; }
        /// <summary>
        /// ItemConverterType applies the converter to each list element, so Compound-typed entries
        /// become CompoundItem instances.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(ItemConverter))]
        public List<Item>? items { get; set; }
        public List<Discount>? discounts { get; set; }
        public decimal total { get; set; }
        public decimal sum { get; set; }
        public int number { get; set; }
        public string? closeTime { get; set; }
        public int service { get; set; }
        public int tips { get; set; }
        public decimal unPaid { get; set; }
        public TimeSpan duration { get; set; }
        public bool isReserve { get; set; }
        public Waiter? waiter { get; set; }
    }
}
