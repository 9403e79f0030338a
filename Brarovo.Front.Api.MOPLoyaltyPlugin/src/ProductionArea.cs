/*
 * Production area with a name and a type. Its text content maps to the JSON key "#text".
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class ProductionArea
    {
        public string _name { get; set; }

        public string _type { get; set; }

        [JsonProperty("#text")]
        public string text { get; set; }
    }
}
