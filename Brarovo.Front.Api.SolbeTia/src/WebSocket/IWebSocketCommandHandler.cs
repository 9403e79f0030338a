/*
 * Contract for a handler that takes a web-socket request and returns a CommandHandleResult
 * asynchronously.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

namespace Brarovo.Front.Api.SolbeTia.WebSocket
{
    public interface IWebSocketCommandHandler
    {
        Task<CommandHandleResult> Handle(WebSocketRequest request);
    }
}
