namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    /// <summary>
    /// Объект, получаемый из данных куар кода.
    /// </summary>
    public class QrResponse
    {
        public CustomerInfo CustomerInfo { get; set; }

        public OfferInfo OfferInfo { get; set; }

        public Promotion Promotion { get; set; }
    }
}
