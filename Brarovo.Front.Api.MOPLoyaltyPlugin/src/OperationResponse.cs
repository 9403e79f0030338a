/*
 * Reply to an operation: success flag, error text, an untyped promotion, product list, optional
 * minimum sum, earn flag and description.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class OperationResponse
    {
        public bool success { get; set; }

        public object promotion { get; set; }

        public string error { get; set; }

        public List<ProductDescription> products { get; set; }

        public int? min_sum { get; set; }

        public bool earn { get; set; }

        public string description { get; set; }
    }
}
