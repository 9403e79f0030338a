/*
 * Maps an Employee XML element whose repeated, unwrapped EmployeeIndex children fill one list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Employee")]
    public class EmployeeList
    {
        [XmlElement("EmployeeIndex")]
        public List<EmployeeIndex> EmployeeIndex { get; set; }
    }
}
