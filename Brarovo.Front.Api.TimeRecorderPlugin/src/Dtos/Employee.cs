/*
 * Maps a device Employee element. XmlSerializer ignores the Admin and State enums and round-trips
 * them through string twins that translate via EnumMember values. Nested TextInfo and Locked carry
 * display text and a lock date-time.
 */
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Employee")]
    public class Employee
    {
        [XmlElement("CardId")]
        public string CardId { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("GroupId")]
        public int GroupId { get; set; }

        [XmlIgnore]
        public EnumUserType Admin { get; set; }

        [XmlElement("Admin")]
        public string LegacyAdmin
        {
            get => Admin.GetEnumMemberValue();
            // Unrecognized text becomes the enum's default value. A value without an EnumMember
            // attribute reads back as null, so the element is omitted.
            set => Admin = value.EnumMemberValueToEnum<EnumUserType>();
        }

        [XmlElement("TextInfo")]
        public TextInfo TextInfo { get; set; }

        [XmlIgnore]
        public EnumUserLockedState State { get; set; }

        [XmlElement("State")]
        public string LegacyState
        {
            get => State.GetEnumMemberValue();
            set => State = value.EnumMemberValueToEnum<EnumUserLockedState>();
        }

        [XmlElement("Locked")]
        public Locked Locked { get; set; }
    }
}
