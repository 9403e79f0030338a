/*
 * Maps an Employee XML element's CardId child to a string.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Employee")]
    public class EmployeeCard
    {
        [XmlElement("CardId")]
        public string CardId { get; set; }
    }
}
