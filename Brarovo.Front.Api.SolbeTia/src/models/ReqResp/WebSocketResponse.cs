/*
 * Websocket reply with a success flag, description, payload and error code; the description
 * defaults to a non-empty text.
 */
namespace Brarovo.Front.Api.SolbeTia.Models.ReqResp
{
    public class WebSocketResponse : BaseReqRespModel
    {
        public bool success { get; set; }
        public string description { get; set; } = "Успешно";
        public object? data { get; set; }
        public string? errorCode { get; set; }
    }
}
