/*
 * XML mapping for a ProductSet condition. All four values are attributes, and codes stays one
 * unsplit string.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    [XmlRoot(ElementName = "ProductSet")]
    public class ProductSet
    {
        [XmlAttribute(AttributeName = "alias")]
        public string Alias { get; set; }

        [XmlAttribute(AttributeName = "codes")]
        public string Codes { get; set; }

        [XmlAttribute(AttributeName = "eligible")]
        public bool Eligible { get; set; }

        [XmlAttribute(AttributeName = "qty")]
        public int Qty { get; set; }
    }
}
