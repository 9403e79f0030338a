/*
 * BaseServiceModel envelope with a JObject data payload and a description string.
 */
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.SolbeTia.models
{
    public class Request : BaseServiceModel
    {
        public JObject data { get; set; }
        public string description { get; set; }
    }
}
