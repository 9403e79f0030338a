/*
 * Root of every request and response. Command holds the EnumMember text of an EnumTd10Command.
 */
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [Serializable]
    [XmlRoot("TD10Request")]
    public class Td10Request
    {
        [XmlElement("Command")]
        public string Command { get; set; }

        /// <summary>
        /// XmlSerializer calls this constructor and then overwrites Command with the parsed
        /// element, so GetConfig remains only when that element is missing.
        /// </summary>
        public Td10Request()
            : this(EnumTd10Command.GetConfig)
        { }

        public Td10Request(EnumTd10Command command)
        {
            Command = command.GetEnumMemberValue();
        }
    }
}
