// Stand-in for the host program: the hall's orders as 001's (SolbeTia) payment websocket reads and pays them, and
// what the staff do to them at a station beside the order commands of Host.DigitalSignage.cs (commands reserve,
// delete, orders; README).
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Stub;

namespace FrontHost
{
    public sealed partial class Host
    {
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
            IOrderCompoundItem compound => $"{compound.PrimaryComponent.Product.Name}/{compound.SecondaryComponent?.Product.Name}",
            IOrderServiceItem service => $"{service.Service.Name} {service.ResultSum} {(service.IsStarted ? "started" : "stopped")}",
            _ => item.GetType().Name,
        };
    }
}
