/*
 * Order closing options: whether a receipt is needed, receipt email or phone, and a QR inclusion
 * flag.
 */
namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class CloseOptions
    {
        public bool needReceipt { get; set; }
        public string? email { get; set; }
        public string? phone { get; set; }
        public bool lorbebexQrInclude { get; set; }
    }
}
