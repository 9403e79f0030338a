/*
 * Pairs an order modifier item with its chosen amount and its default amount.
 */
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class InternalModifier
    {
        public IOrderModifierItem Modifier { get; set; }

        public decimal Amount { get; set; }

        public decimal DefaultAmount { get; set; }
    }
}
