/*
 * Result envelope returned by the WebSocket command handlers; an unset instance means failure,
 * with description "Success", an answer expected and no caching.
 */
namespace Brarovo.Front.Api.SolbeTia.WebSocket
{
    public class CommandHandleResult
    {
        public bool success { get; set; }
        public string description { get; set; } = "Success";
        public object data { get; set; }
        public string errorCode { get; set; }
        public bool needAnswer { get; set; } = true;
        public bool needCache { get; set; } = false;
    }
}
