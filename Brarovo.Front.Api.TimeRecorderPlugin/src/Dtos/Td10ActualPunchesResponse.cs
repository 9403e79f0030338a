/*
 * Response to a punch listing: an Amount count, a More flag, and a Stamps wrapper whose list
 * collects every repeated StampIndex element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("TD10Response")]
    public class Td10ActualPunchesResponse : Td10Response
    {
        [XmlElement("Amount")]
        public int Amount { get; set; }

        [XmlIgnore]
        public EnumMoreState More { get; set; }

        [XmlElement("More")]
        public int LegacyMore
        {
            get => (int)(More);
            // Any integer is accepted, because an enum cast does not check that the value is a
            // defined member.
            set => More = (EnumMoreState)value;
        }

        [XmlElement("Stamps")]
        public Stamps Stamps { get; set; }
    }

    [XmlRoot("Stamps")]
    public class Stamps
    {
        [XmlElement("StampIndex")]
        public List<StampIndex> StampIndex { get; set; }
    }
}
