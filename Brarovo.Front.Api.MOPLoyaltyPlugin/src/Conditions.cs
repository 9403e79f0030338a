/*
 * XML mapping for a promotion's Conditions element: any number of ProductSet entries plus a single
 * SaleAmount threshold.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    [XmlRoot(ElementName = "Conditions")]
    public class Conditions
    {
        [XmlElement(ElementName = "ProductSet")]
        public List<ProductSet> ProductSet { get; set; }

        [XmlElement(ElementName = "SaleAmount")]
        public SaleAmount SaleAmount { get; set; }
    }
}
