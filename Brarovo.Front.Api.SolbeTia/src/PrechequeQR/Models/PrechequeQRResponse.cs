/*
 * Maps the NPK QR service reply: a success flag, an error code and description used in failure
 * logs, and a nested data object whose qr_code is the printed value.
 */
namespace Brarovo.Front.Api.SolbeTia.PrechequeQR.Models
{
    /// <summary>
    /// Response of the payment service POST api/QR/npk/plugin.
    /// The field names and cases are taken from the JSON returned by the service.
    /// </summary>
    public class PrechequeQRResponse
    {
        /// <summary>
        /// success alone is not enough: PrechequeQRProvider also requires status 200 and a
        /// non-blank qr_code.
        /// </summary>
        public bool success { get; set; }

        public string error_code { get; set; }

        public string description { get; set; }

        public PrechequeQRResponseData data { get; set; }
    }

    public class PrechequeQRResponseData
    {
        /// <summary>
        /// One-use NPK QR code data. Printed as is; an empty or missing value is a rejection.
        /// </summary>
        public string qr_code { get; set; }
    }
}
