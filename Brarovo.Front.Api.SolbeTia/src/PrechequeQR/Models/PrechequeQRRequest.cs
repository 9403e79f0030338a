/*
 * Adds the order to the base request fields (the request id and the organization, terminal and CRM
 * ids) sent in the NPK pre-cheque QR call.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Models;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

namespace Brarovo.Front.Api.SolbeTia.PrechequeQR.Models
{
    public class PrechequeQRRequest : BaseReqRespModel
    {
        /// <summary>
        /// Order data for the NPK pre-cheque, converted as an opened, not yet paid order.
        /// </summary>
        [JsonProperty("order")]
        public Order order { get; set; }
    }
}
