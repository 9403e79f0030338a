/*
 * Promotion reference attached to an item. Equality and hashing use only _id, so instances sharing
 * an _id count as one in sets and dictionaries.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class ItemPromotion
    {
        public string _id { get; set; }

        public string _offerId { get; set; }

        public string exclusive { get; set; }

        public string _counter { get; set; }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj is ItemPromotion)
                return _id.Equals(((ItemPromotion)obj)._id);
            return base.Equals(obj);
        }
    }
}
