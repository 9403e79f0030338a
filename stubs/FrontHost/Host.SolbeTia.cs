// Stand-in for the host program: the hall's orders as 001's (SolbeTia) payment websocket reads and pays them, and
// what the staff do to them at a station (commands table, item, compound, timed, reserve, payment, comment, delete,
// payscreen, orders; README).
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Stub;

namespace FrontHost
{
    public sealed partial class Host
    {
        /// <summary>table &lt;number&gt; [&lt;product&gt; ...]: a new order of the waiter (the restaurant's first user) on that table.</summary>
        private void CreateTableOrder(string[] words)
        {
            var table = Restaurant.Sections.SelectMany(x => x.Tables).FirstOrDefault(x => x.Number.ToString() == words[0])
                ?? throw new ArgumentException($"No table {words[0]}");
            var order = Restaurant.AddOrder(new Order { Tables = { table }, Waiter = Restaurant.Users[0] });
            foreach (var name in words.Skip(1))
                Restaurant.AddItem(order, new OrderProductItem { Product = FindProduct(name), Price = FindProduct(name).Price });
            Print($"order {order.Number}: {order.Id}");
        }

        /// <summary>item &lt;order&gt; &lt;product&gt;, compound &lt;order&gt; &lt;product&gt; &lt;product&gt;, timed &lt;order&gt; &lt;product&gt;: adds an item.</summary>
        private void AddItem(string command, string[] args)
        {
            var order = FindOrder(args[0]);
            var product = FindProduct(args[1]);
            Restaurant.AddItem(order, command switch
            {
                "item" => new OrderProductItem { Product = product, Price = product.Price },
                "compound" => new OrderCompoundItem
                {
                    PrimaryComponent = new OrderCompoundItemComponent(product, 1),
                    SecondaryComponent = new OrderCompoundItemComponent(FindProduct(args[2]), 1),
                },
                _ => new OrderServiceItem { Service = product, Cost = product.Price },
            });
        }

        /// <summary>payment &lt;order&gt; &lt;sum&gt; &lt;payment type&gt;: the cashier adds a payment (new until the order is paid).</summary>
        private void AddPayment(string[] args) => Restaurant.AddPaymentItem(decimal.Parse(args[1]), null,
            Restaurant.PaymentTypes.FirstOrDefault(x => x.Name == args[2]) ?? throw new ArgumentException($"No payment type {args[2]}"), FindOrder(args[0]), null);

        private void PrintOrders()
        {
            lock (Restaurant.Orders)
                foreach (var order in Restaurant.Orders)
                    Print($"order {order.Number} {order.Id}: {order.Status}, table {string.Join(",", order.Tables.Select(x => x.Number))}, "
                        + $"sum {order.ResultSum}, guests {order.EstimatedGuestsCount}{(order.Reserve == null ? "" : $" (reserve {order.Reserve.GuestsCount})")}, "
                        + $"{(order.HeldBy == null ? "" : "held, ")}comment \"{order.Comment}\"; items: "
                        + string.Join(", ", order.Items.Select(Describe)) + "; payments: "
                        + string.Join(", ", order.Payments.Select(x => $"{x.Type.Name} {x.Sum} {x.Status}")));
        }

        private static string Describe(IOrderRootItem item) => item switch
        {
            IOrderProductItem product => $"{product.Product.Name} {product.ResultSum}{(product.PrintTime == null ? "" : " printed")}",
            IOrderCompoundItem compound => $"{compound.PrimaryComponent.Product.Name}/{compound.SecondaryComponent.Product.Name}",
            IOrderServiceItem service => $"{service.Service.Name} {service.ResultSum} {(service.IsStarted ? "started" : "stopped")}",
            _ => item.GetType().Name,
        };

        private NamedItem FindProduct(string name) => Restaurant.Products.FirstOrDefault(x => x.Name == name)
            ?? throw new ArgumentException($"No product {name}");
    }
}
