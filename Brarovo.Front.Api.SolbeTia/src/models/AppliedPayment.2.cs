/*
 * Payment applied to an order: identifier, amount, name and type.
 */
namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class AppliedPayment
    {
        public string? id { get; set; }
        public decimal sum { get; set; }
        public string? name { get; set; }
        public string? type { get; set; }
    }
}
