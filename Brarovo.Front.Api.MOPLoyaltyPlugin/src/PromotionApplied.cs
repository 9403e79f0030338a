/*
 * Immutable record of a promotion applied to an item, set only through the constructor.
 */
namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class PromotionApplied
    {
        public string _offerId { get; }
        public string _promotionId { get; }
        public bool _eligible { get; }

        public PromotionApplied(string _offerId, string promotion_id, bool _eligible)
        {
            this._offerId = _offerId;
            this._promotionId = promotion_id;
            this._eligible = _eligible;
        }

        /// <summary>
        /// Compares _offerId and _eligible but ignores _promotionId. Two records for the same offer
        /// and eligibility are therefore equal whatever their promotion id. GetHashCode hashes the
        /// same two fields, so it stays consistent with this.
        /// </summary>
        public override bool Equals(object obj)
        {
            var applied = obj as PromotionApplied;
            return applied != null &&
                   _offerId == applied._offerId &&
                   _eligible == applied._eligible;
        }

        public override int GetHashCode()
        {
            var hashCode = -527956504;
            hashCode = hashCode * -1521134295 + _offerId.GetHashCode();
            hashCode = hashCode * -1521134295 + _eligible.GetHashCode();
            return hashCode;
        }
    }
}
