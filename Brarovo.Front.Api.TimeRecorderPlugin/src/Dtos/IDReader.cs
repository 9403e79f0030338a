/*
 * One integer switch per card-reading input (magnetic card, fingerprint, manual input), nested in
 * Config. Missing elements read as 0.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("IDReader")]
    public class IDReader
    {
        [XmlElement("MagneticCard")]
        public int MagneticCard { get; set; }

        [XmlElement("Fingerprint")]
        public int Fingerprint { get; set; }

        [XmlElement("ManualInput")]
        public int ManualInput { get; set; }
    }
}
