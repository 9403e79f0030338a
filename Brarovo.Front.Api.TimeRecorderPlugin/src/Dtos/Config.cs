/*
 * Maps the Config element of a device response. Text-valued settings stay raw strings, numeric
 * switches are read as ints, and card-reader options nest in an IDReader element.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Config")]
    public class Config
    {
        [XmlElement("Language")]
        public string Language { get; set; }

        [XmlElement("LocationId")]
        public string LocationId { get; set; }

        [XmlElement("DateFormat")]
        public string DateFormat { get; set; }

        [XmlElement("CheckStamp")]
        public string CheckStamp { get; set; }

        [XmlElement("BacklightOrContrast")]
        public string BacklightOrContrast { get; set; }

        /// <summary>
        /// Int elements must hold numeric text, or XmlSerializer fails the whole read. A missing
        /// element leaves 0.
        /// </summary>
        [XmlElement("LightOfInMinutes")]
        public int LightOfInMinutes { get; set; }

        [XmlElement("ButtonBeep")]
        public int ButtonBeep { get; set; }

        [XmlElement("ButtonBreakDisable")]
        public int ButtonBreakDisable { get; set; }

        [XmlElement("IDReader")]
        public IDReader IDReader { get; set; }

        [XmlElement("ShowStamps")]
        public string ShowStamps { get; set; }
    }
}
