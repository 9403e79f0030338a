/*
 * XML mapping for a SetItemPrice action. The item string, integer price and integer discount limit
 * are all read from attributes.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    [XmlRoot(ElementName = "SetItemPrice")]
    public class SetItemPrice
    {
        [XmlAttribute(AttributeName = "discountLimit")]
        public int DiscountLimit { get; set; }

        [XmlAttribute(AttributeName = "item")]
        public string Item { get; set; }

        [XmlAttribute(AttributeName = "price")]
        public int Price { get; set; }
    }
}
