/*
 * Fiscal details kept as strings. The underscore-prefixed names are used as written when
 * serialized.
 */
namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class FiscalInformation
    {
        public string _TIN { get; set; }

        public string _name { get; set; }

        public string _address { get; set; }

        public string _ZIP { get; set; }

        public string _ModifiedAfterTotal { get; set; }
    }
}
