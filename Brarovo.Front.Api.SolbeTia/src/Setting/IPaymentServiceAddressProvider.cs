/*
 * Contract that exposes one read-only Server string for the payment service address.
 */
namespace Brarovo.Front.Api.SolbeTia.Setting
{
    public interface IPaymentServiceAddressProvider
    {
        string Server { get; }
    }
}
