/*
 * Response listing employees, with an Amount count and a More flag stored as an integer. The cast
 * in LegacyMore accepts values outside EnumMoreState.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("TD10Response")]
    public class Td10ReadEmployeeResponse : Td10Response
    {
        [XmlElement("Employee")]
        public EmployeeList Employee { get; set; }

        [XmlElement("Amount")]
        public int Amount { get; set; }

        [XmlIgnore]
        public EnumMoreState More { get; set; }

        [XmlElement("More")]
        public int LegacyMore
        {
            get => (int)More;
            set => More = (EnumMoreState)value;
        }
    }
}
