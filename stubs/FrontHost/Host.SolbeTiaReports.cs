// Stand-in for the host program: the bill (pre-cheque) of an order, printed with what the plug-ins add to it
// (command bill; README).
using System.Linq;

namespace FrontHost
{
    public sealed partial class Host
    {
        /// <summary>bill &lt;order&gt;: bills the order and prints the plug-ins' parts of its bill cheque.</summary>
        private void PrintBill(string[] args)
        {
            var order = FindOrder(args[0]);
            var parts = Restaurant.PrintBillCheque(order);
            Print($"bill of order {order.Number}: {order.ResultSum - order.ProcessedPaymentsSum} to pay");
            foreach (var part in parts)
            {
                if (part.BeforeFooter != null)
                    Print($"before footer: {part.BeforeFooter}");
                if (part.AfterFooter != null)
                    Print($"after footer: {part.AfterFooter}");
            }
        }
    }
}
