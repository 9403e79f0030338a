// Stand-in for the host program: orders and their cheques, printed through the cheque task processors the
// plug-ins register (commands order, extdata, cheque; README).
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Stub;

namespace FrontHost
{
    public sealed partial class Host
    {
        /// <summary>order &lt;product&gt; [&lt;product&gt; ...]: a new order with these products.</summary>
        private void CreateOrder(string products)
        {
            var order = Restaurant.CreateOrder(products.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => Restaurant.Products.FirstOrDefault(x => x.Name == name) ?? throw new ArgumentException($"No product {name}")));
            Print($"order {order.Number}: {order.Id}");
        }

        /// <summary>extdata &lt;order&gt; &lt;key&gt; &lt;value&gt;: external data on an order, as a plug-in keeps it there.</summary>
        private void SetExternalData(string[] args) => FindOrder(args[0]).ExternalData[args[1]] = args[2];

        /// <summary>
        /// cheque &lt;order&gt; [cancel|refund|past]: prints the order's cheque (a sale closes the order), its cancellation,
        /// its refund, or the refund of it as a past order; each registered processor may change the sales first.
        /// </summary>
        private void PrintCheque(string[] args)
        {
            var order = FindOrder(args[0]);
            var kind = args.Length > 1 ? args[1] : "sale";
            var task = new ChequeTask
            {
                OrderId = kind == "past" ? Guid.NewGuid() : order.Id,
                IsCancellation = kind == "cancel",
                IsRefund = kind == "refund" || kind == "past",
                Sales = order.Items.OfType<IOrderProductItem>().Select(x => new ChequeSale { ProductId = x.Product.Id, Name = x.Product.Name, Price = x.Price }).ToList(),
            };
            var extensions = new CashRegisterChequeExtensions { PastOrderId = kind == "past" ? order.Id : (Guid?)null };
            foreach (var processor in Restaurant.ChequeTaskProcessors)
            {
                var result = processor.BeforeDoChequeAction(task, null, extensions, new ConsoleViewManager(this));
                if (result?.Sales != null)
                    task.Sales = result.Sales;
            }
            if (kind == "sale")
            {
                order.Status = OrderStatus.Closed;
                order.CloseTime = DateTime.Now;
            }
            Print($"cheque {kind} of order {order.Number}: {string.Join(", ", task.Sales.Select(x => $"{x.Name} {x.Price}"))}");
        }

        private Order FindOrder(string number) => Restaurant.Orders.FirstOrDefault(x => x.Number.ToString() == number)
            ?? throw new ArgumentException($"No order {number}");
    }
}
