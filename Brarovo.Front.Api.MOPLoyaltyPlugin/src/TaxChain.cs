/*
 * Wraps a single Tax entry as an item's tax chain.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class TaxChain
    {
        public Tax tax { get; set; }
    }
}
