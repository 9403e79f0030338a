/*
 * Discount amount with an untyped discount type value.
 */
namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class Discount
    {
        public decimal sum { get; set; }
        public object discountType { get; set; }
    }
}
