/*
 * Tax line with id, description, rate, base amount and amount, all held as strings.
 */
namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class TaxItem
    {
        public string _id { get; set; }

        public string _desc { get; set; }

        public string _rate { get; set; }

        public string _baseAmt { get; set; }

        public string _amount { get; set; }
    }
}
