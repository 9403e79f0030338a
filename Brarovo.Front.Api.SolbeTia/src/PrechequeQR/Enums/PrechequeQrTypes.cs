/*
 * How the bill shows its QR: a link built by the plug-in, or the NPK QR the payment service returns.
 */
namespace Brarovo.Front.Api.SolbeTia.PrechequeQR.Enums
{
    public enum PrechequeQrTypes
    {
        Link,
        Npk
    }
}
