/*
 * Inherited Date/Time pair under a Locked element, built only through the parameterless
 * constructor.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Locked")]
    public class Locked : ADateTimeXml
    { }
}
