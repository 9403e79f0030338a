/*
 * Adds to BaseServiceModel an untyped data payload, an error code and a description preset to a
 * fixed success text.
 */
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.SolbeTia.models
{
    public class ConnnectRequest : BaseServiceModel
    {
        public object data { get; set; }
        public string errorCode { get; set; }
        public string description { get; set; } = "Успешно";
    }
}
