/*
 * Result of handling a remote command; by default it reports success text, expects an answer and
 * asks for no caching.
 */
namespace Brarovo.Front.Api.SolbeTia.WebSocket
{
    public class CommandHandleResult
    {
        public bool success { get; set; }
        public object data { get; set; }
        public string description { get; set; } = @"Success";
        public string errorCode { get; set; }
        public bool needAnswer { get; set; } = true;
        public bool needCache { get; set; } = false; 
    }
}
