/*
 * DeletePunch request that identifies one stamp by the same UniqueId that StampIndex carries. The
 * parameterless constructor leaves it at 0.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("TD10Request")]
    public class Td10DeletePunchRequest : Td10Request
    {
        [XmlElement("UniqueId")]
        public ulong UniqueId { get; set; }

        public Td10DeletePunchRequest()
            : base(EnumTd10Command.DeletePunch)
        { }

        public Td10DeletePunchRequest(ulong punchId) : this()
        {
            this.UniqueId = punchId;
        }
    }
}
