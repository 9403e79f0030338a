/*
 * Holds the websocket server address read from cloud settings.
 */
namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class CloudSettings
    {
        public string? websocket_server { get; set; }
    }
}
