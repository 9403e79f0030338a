/*
 * XML mapping for an Actions element, collecting its repeated SetItemPrice children into a list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    [XmlRoot(ElementName = "Actions")]
    public class Actions
    {
        [XmlElement(ElementName = "SetItemPrice")]
        public List<SetItemPrice> SetItemPrice { get; set; }
    }
}
