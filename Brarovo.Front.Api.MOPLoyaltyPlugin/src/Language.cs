/*
 * XML mapping for one Language element: name and short and long descriptions as child elements,
 * code and parent as attributes.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    [XmlRoot(ElementName = "Language")]
    public class Language
    {
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "ShortDescription")]
        public string ShortDescription { get; set; }

        [XmlElement(ElementName = "LongDescription")]
        public string LongDescription { get; set; }

        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlAttribute(AttributeName = "parent")]
        public string Parent { get; set; }

        /// <summary>
        /// Captures any character content of the element that sits alongside the child elements.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }
}
