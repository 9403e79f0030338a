/*
 * Product offered by a recommendation; unlike RecommendationInfo, its number and price are held as
 * strings.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Models.Recommendation
{
    public class RecommendedProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public string Price { get; set; }
        public string Image { get; set; }
        public bool InStopList { get; set; }
    }
}
