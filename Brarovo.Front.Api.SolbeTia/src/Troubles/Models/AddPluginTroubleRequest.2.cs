/*
 * Request body that reports one plugin trouble, serialized with Newtonsoft.Json. TroubleManager
 * fills in its id and location fields.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;
using Brarovo.Front.Api.SolbeTia.Troubles.Enums;

namespace Brarovo.Front.Api.SolbeTia.Troubles.Models
{
    public class AddPluginTroubleRequest : BaseReqRespModel
    {
        [JsonProperty("trouble")]
        public PluginTroubleType Trouble { get; set; }

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }
    }
}
