/*
 * Plain data holder with no logic: whether to clear the screen, whether to force an update, and
 * recommendations held both as an array and as a list.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    internal sealed class RecommendationScreenUpdate
    {
        public bool ShouldClear { get; set; }

        public ActiveRecommendation[] ScreenRecommendations { get; set; }

        public bool ForceUpdate { get; set; }

        public List<ActiveRecommendation> Recommendations { get; set; }
    }
}
