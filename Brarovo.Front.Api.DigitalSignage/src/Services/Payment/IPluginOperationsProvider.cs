/*
 * Checks by name whether payment and discount types exist, and reports the terminal id.
 */
namespace Brarovo.Front.Api.DigitalSignage.Services.Payment
{
    public interface IPluginOperationsProvider
    {
        bool PaymentTypeExists(string name);

        bool DiscountTypeExists(string name);

        string GetTerminalId();
    }
}
