/*
 * Maps the device's XML version reply. A TD10Response root holds one Version element whose
 * children are read as plain strings.
 */
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Inside this namespace, the simple name Version binds to this class before System.Version,
    /// even in files that import System.
    /// </summary>
    [XmlRoot(ElementName = "Version")]
    [PublicAPI]
    public class Version
    {
        [XmlElement(ElementName = "TD10")]
        public string TD10 { get; set; }

        [XmlElement(ElementName = "Reader")]
        public string Reader { get; set; }

        [XmlElement(ElementName = "SerialNo")]
        public string SerialNo { get; set; }

        [XmlElement(ElementName = "Date")]
        public string Date { get; set; }

        [XmlElement(ElementName = "TD10ISAPI")]
        public string TD10ISAPI { get; set; }
    }

    [XmlRoot(ElementName = "TD10Response")]
    [PublicAPI]
    public class Td10VersionResponse : Td10Response
    {
        [XmlElement(ElementName = "Version")]
        [UsedImplicitly]
        public Version Version { get; set; }
    }
}
