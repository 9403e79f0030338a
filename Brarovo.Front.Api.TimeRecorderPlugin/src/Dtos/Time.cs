/*
 * Hour, minute and optional second, for XML and JSON.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Time", IsNullable = true)]
    public class Time
    {
        [XmlElement("Hour")]
        [JsonProperty("hour")]
        public int Hour { get; set; }

        [XmlElement("Minute")]
        [JsonProperty("minute")]
        public int Minute { get; set; }

        [XmlElement("Second", IsNullable = true)]
        [JsonProperty("second")]
        public int? Second { get; set; }

        /// <summary>
        /// XmlSerializer and Json.NET both call ShouldSerializeSecond. A null Second therefore
        /// leaves the element out instead of writing it as nil.
        /// </summary>
        public bool ShouldSerializeSecond()
        {
            return Second.HasValue;
        }
    }
}
