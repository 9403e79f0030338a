namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class ItemTenderView
    {
        /// <summary>
        /// On Cash, Bankcard, Bank ...
        /// </summary>
        public string kind { get; set; }

        /// <summary>
        /// On transaction, description is the name of the payment instrument/ method name displayed on the receipts.
        /// </summary>
        public string description { get; set; }

        /// <summary>
        /// This field holds the identification code of the payment instrument/ method used for the transaction. Used for totalization and reporting  purposes.
        /// </summary>
        public string code { get; set; }

        /// <summary>
        /// This tag is used when the agency need the break down the tender quantity. For example, quantity of foreign currency required to settle the transaction.
        /// Otherwise, leave it as 1. Examine column: BankType and CurrencyType for PGC codes.
        /// 00000: 3 digits decimal.
        /// </summary>
        public string qty { get; set; }

        /// <summary>
        /// This is the transaction value (amounts). The value is in MOP.
        /// 0.00000000: cent(2) decimal points. 
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// This is the index number of the invoice.
        /// </summary>
        public string fiscalIndex { get; set; }

        /// <summary>
        /// Tax option, when apply the tax pending on either before rounding or not.
        /// </summary>
        public string taxOption { get; set; }

        /// <summary>
        /// They are all fixed valued according to the CurrencyType.
        /// 
        /// ExRate; for the currency exchange rate as  MOP to the based currency.  0.000000: 6 decimal points
        /// </summary>
        public string cat { get; set; }

        public string fValue { get; set; }

        public string pValue { get; set; }

        public string ExchangeRateValue { get; set; }

        public string subtotalOpt { get; set; }

        public string tenderRoundAdj { get; set; }

        public string skim { get; set; }

        public string roundConfTender { get; set; }

        public string originalTenderId { get; set; }

        public string currencySymbol { get; set; }

        public string paymentChannel { get; set; }
    }
}
