/*
 * DeleteEmployee request that names the employee by card id only. The int constructor puts the id,
 * as text, inside an EmployeeCard. The parameterless constructor leaves Employee null for
 * XmlSerializer.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("TD10Request")]
    public class Td10DeleteEmployeeRequest : Td10Request
    {
        [XmlElement("Employee")]
        public EmployeeCard Employee { get; set; }

        public Td10DeleteEmployeeRequest()
            : base(EnumTd10Command.DeleteEmployee)
        { }

        public Td10DeleteEmployeeRequest(int cardId) : this()
        {
            this.Employee = new EmployeeCard()
            {
                CardId = cardId.ToString()
            };
        }
    }
}
