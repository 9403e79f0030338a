// Stand-in for the host program: the cashier's work on an order that the customer screen plug-in (005) mirrors —
// an order on a table, items added and removed, discounts, the screens, payments, deliveries, the stop list and the
// terminal an order is changed on (commands table, add, modifier, compound, serviceitem, remove, note, comment,
// discount, screen, pay, close, delivery, terminal, stoplist, currency; README).
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Stub;

namespace FrontHost
{
    public sealed partial class Host
    {
        /// <summary>The order last opened or shown: the one the commands change.</summary>
        private Order order;

        private Order Current => Restaurant.CurrentOrder ?? order ?? throw new InvalidOperationException("No order: open one with table");

        private NamedItem Product(string name) => Restaurant.Products.FirstOrDefault(x => x.Name == name) ?? throw new ArgumentException($"No product {name}");

        /// <summary>table &lt;number&gt; [guests] [&lt;product&gt; ...]: a new order of the waiter (the first user) on the table, shown on its edit screen.</summary>
        private void OpenTable(string[] args)
        {
            var table = Restaurant.Sections.SelectMany(x => x.Tables).FirstOrDefault(x => x.Number.ToString() == args[0]) ?? new Table { Id = Guid.NewGuid(), Number = int.Parse(args[0]) };
            var guests = args.Length > 1 && int.TryParse(args[1], out var count) ? count : 1;
            order = Restaurant.OpenOrder(new Order { Tables = { table }, Waiter = Restaurant.Users[0] }, guests);
            foreach (var name in args.Skip(1).SkipWhile(x => int.TryParse(x, out _)))
                Restaurant.EditOrder(order, x => x.Items.Add(Restaurant.NewProductItem(1, Product(name), x.Guests[0])));
            Print($"order {order.Number}: {order.Id}");
        }

        /// <summary>delivery &lt;status&gt; &lt;product&gt;: a new delivery order in that status, shown on its edit screen.</summary>
        private void OpenDelivery(string[] args)
        {
            order = Restaurant.OpenOrder(new DeliveryOrder { DeliveryStatus = (DeliveryStatus)Enum.Parse(typeof(DeliveryStatus), args[0]) }, 1);
            Restaurant.EditOrder(order, x => x.Items.Add(Restaurant.NewProductItem(1, Product(args[1]), x.Guests[0])));
            Print($"delivery order {order.Number}: {order.Id}");
        }

        /// <summary>add &lt;product&gt; [amount] [size]: a product item for the first guest.</summary>
        private void AddProduct(string[] args)
        {
            var product = Product(args[0]);
            var size = args.Length > 2 ? product.Sizes.FirstOrDefault(x => x.Name == args[2]) ?? throw new ArgumentException($"No size {args[2]}") : null;
            Restaurant.EditOrder(Current, x => x.Items.Add(Restaurant.NewProductItem(args.Length > 1 ? decimal.Parse(args[1]) : 1, product, x.Guests.FirstOrDefault(), size)));
        }

        /// <summary>modifier &lt;product&gt; [amount]: a modifier on the last product item, in its group when it has one.</summary>
        private void AddModifier(string[] args)
        {
            var product = Product(args[0]);
            Restaurant.EditOrder(Current, x =>
            {
                var item = x.Items.OfType<OrderProductItem>().LastOrDefault(i => !i.Deleted) ?? throw new InvalidOperationException("No product item");
                var group = item.AvailableGroupModifiers.FirstOrDefault(g => g.Items.Any(i => i.Product == product))?.ProductGroup;
                item.Modifiers.Add(Restaurant.NewModifierItem(args.Length > 1 ? decimal.Parse(args[1]) : 1, product, group, item));
            });
        }

        /// <summary>compound &lt;template&gt; &lt;product&gt; [&lt;product&gt;]: a compound item, whole or of two halves.</summary>
        private void AddCompound(string[] args)
        {
            var halves = args.Skip(1).SelectMany(x => x.Split(' ')).Select(Product).ToList();
            var components = halves.Select(x => new OrderCompoundItemComponent { Product = x, Price = x.Price / halves.Count, Amount = 1 }).ToList();
            Restaurant.EditOrder(Current, x => x.Items.Add(new OrderCompoundItem
            {
                Guest = x.Guests.FirstOrDefault(), Template = new CompoundTemplate { Name = args[0] },
                PrimaryComponent = components[0], SecondaryComponent = components.Skip(1).FirstOrDefault(),
            }));
        }

        /// <summary>serviceitem &lt;name&gt; &lt;sum&gt;: a service item for the first guest.</summary>
        private void AddService(string[] args) => Restaurant.EditOrder(Current, x => x.Items.Add(new OrderServiceItem
        {
            Guest = x.Guests.FirstOrDefault(), Service = new Service { Name = args[0] }, Cost = decimal.Parse(args[1]),
        }));

        /// <summary>remove &lt;product&gt;: deletes the last live item of that product (or compound, or service).</summary>
        private void RemoveItem(string name) => Restaurant.EditOrder(Current, x =>
        {
            var item = x.Items.LastOrDefault(i => !i.Deleted && (i is IOrderProductItem p && p.Product.Name == name
                || i is IOrderCompoundItem c && (c.Template.Name == name || c.PrimaryComponent.Product.Name == name)
                || i is IOrderServiceItem s && s.Service.Name == name)) ?? throw new ArgumentException($"No item {name}");
            switch (item)
            {
                case OrderProductItem product: product.Deleted = true; product.DeletionMethod = new DeletionMethod(); break;
                case OrderCompoundItem compound: compound.Deleted = true; break;
                case OrderServiceItem service: service.Deleted = true; break;
            }
        });

        /// <summary>note &lt;text&gt;: the comment of the last product item.</summary>
        private void NoteItem(string text) => Restaurant.EditOrder(Current, x =>
            (x.Items.OfType<OrderProductItem>().LastOrDefault(i => !i.Deleted) ?? throw new InvalidOperationException("No product item")).Comment = new ItemComment { Comment = text });

        /// <summary>comment &lt;text&gt;: the order's comment.</summary>
        private void CommentOrder(string text) => Restaurant.EditOrder(Current, x => x.Comment = text);

        /// <summary>discount &lt;name&gt; [off]: a discount type on (or off) the whole order.</summary>
        private void ChangeDiscount(string[] args)
        {
            var type = Restaurant.DiscountTypes.FirstOrDefault(x => x.Name == args[0]) ?? throw new ArgumentException($"No discount type {args[0]}");
            Restaurant.EditOrder(Current, x =>
            {
                if (args.Length > 1 && args[1] == "off")
                    Restaurant.RemoveDiscount(x, type);
                else
                    Restaurant.AddDiscount(x, type);
            });
        }

        /// <summary>screen order|pay [&lt;order&gt;]|main|cafe: the order's edit screen, its pay screen, the orders list or the cafe-session screen.</summary>
        private void ShowScreen(string[] args)
        {
            switch (args[0])
            {
                case "order": Restaurant.ShowScreen(new OrderScreen { Order = order = args.Length > 1 ? FindOrder(args[1]) : Current }); break;
                case "pay": Restaurant.ShowScreen(new OrderPayScreen { Order = order = args.Length > 1 ? FindOrder(args[1]) : Current }); break;
                case "main": Restaurant.ShowScreen(new MainScreen()); break;
                case "cafe": Restaurant.ShowScreen(new OpenCafeSessionScreen()); break;
                default: throw new ArgumentException($"No screen {args[0]}");
            }
        }

        /// <summary>pay &lt;payment type&gt; &lt;sum&gt; [prepay]: a payment of the order chosen on the pay screen (or a prepayment).</summary>
        private void Pay(string[] args)
        {
            var type = Restaurant.PaymentTypes.FirstOrDefault(x => x.Name == args[0]) ?? throw new ArgumentException($"No payment type {args[0]}");
            Restaurant.AddPayment(Current, type, decimal.Parse(args[1]), args.Length > 2 && args[2] == "prepay");
        }

        /// <summary>terminal &lt;name&gt;: the terminal the next changes of orders are made on.</summary>
        private void ChangeTerminal(string name) => Restaurant.EditingTerminalId = Restaurant.Terminals.FirstOrDefault(x => x.Name == name)?.Id ?? throw new ArgumentException($"No terminal {name}");

        /// <summary>stoplist &lt;product&gt; on|off: puts a product on the stop list or takes it off.</summary>
        private void ChangeStopList(string[] args)
        {
            var product = Product(args[0]);
            Restaurant.StopList.Remove(product.Id);
            if (args.Length < 2 || args[1] != "off")
                Restaurant.StopList.Add(product.Id);
        }
    }
}
