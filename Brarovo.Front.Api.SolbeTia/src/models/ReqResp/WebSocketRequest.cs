/*
 * Incoming websocket message with a JSON payload and an integer timeout.
 */
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.SolbeTia.Models.ReqResp
{
    public class WebSocketRequest : BaseReqRespModel
    {
        public JObject? data { get; set; }
        public int timeout { get; set; }
    }
}
