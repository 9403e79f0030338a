/*
 * Employee plus a No number, written as an attribute rather than an element.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("EmployeeIndex")]
    public class EmployeeIndex : Employee
    {
        [XmlAttribute("No")]
        public int No { get; set; }
    }
}
