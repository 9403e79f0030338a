/*
 * Holds two device status flags, Locked and Stamps. Each is kept as an enum and written to XML
 * through a string twin that translates via EnumMember values. Unknown text therefore reads as the
 * enum default, and members without the attribute are omitted when written.
 */
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("State",IsNullable = true)]
    public class State
    {
        [XmlIgnore]
        public EnumLockedState Locked { get; set; }
        [XmlElement("Locked")]
        public string LegacyLocked
        {
            get => Locked.GetEnumMemberValue();
            set => Locked = value.EnumMemberValueToEnum<EnumLockedState>();
        }

        [XmlIgnore]
        public EnumStampsState Stamps { get; set; }
        [XmlElement("Stamps")]
        public string LegacyStamps
        {
            get => Stamps.GetEnumMemberValue();
            set => Stamps = value.EnumMemberValueToEnum<EnumStampsState>();
        }
    }
}
