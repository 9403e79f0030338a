/*
 * Holds the state for one customer screen: the current order, flags for payment, completed and
 * closed-till modes, rotation, the last added product, active recommendations and a force-update
 * flag.
 */
using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;
using Brarovo.Front.Api.DigitalSignage.Services;

namespace Brarovo.Front.Api.DigitalSignage.Models
{
	public class CustomerScreen
	{
		public Order Order { get; set; }
		public bool IsPaymentScreen { get; set; }
		public bool IsCompletedScreen { get; set; }
		public bool IsClosedTillScreen { get; set; }
		public int ScreenRotation { get; set; }
		public PopupProduct LastAddedItem { get; set; }
		public ActiveRecommendation[] Recommendations { get; set; }
		public bool ForceUpdate { get; set; }
	}
}
