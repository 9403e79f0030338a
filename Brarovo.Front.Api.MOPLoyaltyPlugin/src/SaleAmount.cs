/*
 * XML mapping for a SaleAmount condition: an integer minimum plus flags for including eligible
 * items and validating before tax.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    [XmlRoot(ElementName = "SaleAmount")]
    public class SaleAmount
    {
        [XmlAttribute(AttributeName = "includeEligible")]
        public bool IncludeEligible { get; set; }

        [XmlAttribute(AttributeName = "minimum")]
        public int Minimum { get; set; }

        [XmlAttribute(AttributeName = "preTaxValidation")]
        public bool PreTaxValidation { get; set; }
    }
}
