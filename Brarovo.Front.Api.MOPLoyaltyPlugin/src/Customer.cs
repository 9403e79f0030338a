/*
 * Plain customer data holder. Without serialization attributes, the underscore-prefixed property
 * names are used exactly as written when serialized.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class Customer
    {
        /// <summary>
        /// Идентификатор клиента
        /// </summary>
        public string _id { get; set; }

        /// <summary>
        /// Псевдоним
        /// </summary>
        public string _nickname { get; set; }

        public string _greeting { get; set; }

        public string _loyaltyCardId { get; set; }

        public string _loyaltyCardType { get; set; }

        public string _type { get; set; }
    }
}
