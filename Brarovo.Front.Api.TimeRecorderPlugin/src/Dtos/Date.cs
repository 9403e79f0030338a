/*
 * Plain year, month and day integers shared by XML and JSON. Nothing here checks ranges, so
 * invalid values reach whoever builds a DateTime from them.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Date", IsNullable = true)]
    public class Date
    {
        [XmlElement("Year")]
        [JsonProperty("year")]
        public int Year { get; set; }

        [XmlElement("Month")]
        [JsonProperty("month")]
        public int Month { get; set; }

        [XmlElement("Day")]
        [JsonProperty("day")]
        public int Day { get; set; }
    }
}
