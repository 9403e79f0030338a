using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Employee")]
    public class Employee2
    {
        [XmlElement("CardId")]
        public string CardId { get; set; }
    }
}
