/*
 * One discount: a decimal amount and an untyped discount type.
 */
namespace Brarovo.Front.Api.SolbeTia.models
{
    public class Discount
    {
        public decimal sum { get; set; }
        public object discountType { get; set; }
    }

}
