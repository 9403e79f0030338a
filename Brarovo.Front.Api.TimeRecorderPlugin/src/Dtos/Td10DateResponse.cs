/*
 * Response carrying the device State flags and a Date and Time pair, under the shared TD10Response
 * root.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [Serializable]
    [XmlRoot("TD10Response")]
    public class Td10DateResponse : Td10Response
    {
        [XmlElement("State")]
        public State State { get; set; }

        [XmlElement("Date")]
        public Date Date { get; set; }

        [XmlElement("Time")]
        public Time Time { get; set; }
    }
}
