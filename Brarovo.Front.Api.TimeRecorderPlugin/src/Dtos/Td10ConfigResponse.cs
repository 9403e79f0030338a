/*
 * Response to the configuration command: the Config block plus AutoBusinessChange and its hour and
 * minute as integers. It shares the TD10Response root with the other responses, so the caller
 * picks the type to deserialize into.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [Serializable]
    [XmlRoot("TD10Response")]
    public class Td10ConfigResponse : Td10Response
    {
        [XmlElement("Config")]
        public Config Config { get; set; }

        [XmlElement("AutoBusinessChange")]
        public int AutoBusinessChange { get; set; }

        [XmlElement("AutoBusinessHour")]
        public int AutoBusinessHour { get; set; }

        [XmlElement("AutoBusinessMinute")]
        public int AutoBusinessMinute { get; set; }
    }
}
