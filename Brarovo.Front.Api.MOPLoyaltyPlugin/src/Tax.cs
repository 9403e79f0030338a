/*
 * Single tax entry with id, rate, type, base amount and amount, all kept as strings.
 */
namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class Tax
    {
        public string _id { get; set; }

        public string _rate { get; set; }

        public string _type { get; set; }

        public string _baseAmt { get; set; }

        public string _amount { get; set; } 
    }
}
