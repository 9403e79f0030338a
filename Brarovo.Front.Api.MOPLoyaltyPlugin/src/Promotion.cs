/*
 * XML mapping for a Promotion element: languages, conditions and actions as child elements, and
 * id, type, redemption mode and exclusive flag as attributes.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    [XmlRoot(ElementName = "Promotion")]
    public class Promotion
    {
        [XmlElement(ElementName = "Languages")]
        public Languages Languages { get; set; }

        [XmlElement(ElementName = "Conditions")]
        public Conditions Conditions { get; set; }

        [XmlElement(ElementName = "Actions")]
        public Actions Actions { get; set; }

        [XmlAttribute(AttributeName = "id")]
        public int Id { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }

        [XmlAttribute(AttributeName = "redemptionMode")]
        public string RedemptionMode { get; set; }

        [XmlAttribute(AttributeName = "exclusive")]
        public bool Exclusive { get; set; }

        /// <summary>
        /// Captures character content that sits beside the child elements.
        /// </summary>
        [XmlText]
        public string Text { get; set; }

        /// <summary>
        /// These two fields have no XML attributes, so XmlSerializer treats them as child elements
        /// named exactly as written.
        /// </summary>
        public string _offerId { get; set; }
        public string _promotionId { get; set; }
    }
}
