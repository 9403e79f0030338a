/*
 * XML wrapper for the Languages element that maps a single Language child.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    [XmlRoot(ElementName = "Languages")]
    public class Languages
    {
        [XmlElement(ElementName = "Language")]
        public Language Language { get; set; }
    }
}
