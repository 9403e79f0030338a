using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Employee")]
    public class Employee1
    {
        [XmlElement("EmployeeIndex")]
        public List<EmployeeIndex> EmployeeIndex { get; set; }
    }
}
