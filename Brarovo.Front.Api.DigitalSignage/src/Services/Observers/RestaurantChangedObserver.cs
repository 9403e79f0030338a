/*
 * Passes each restaurant change to the screen state manager as a currency change; other restaurant
 * data, errors and completion are ignored.
 */
using System;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.DigitalSignage.Services;

namespace Brarovo.Front.Api.DigitalSignage.Services.Observers
{
    internal sealed class RestaurantChangedObserver : IObserver<IRestaurant>
    {
        private readonly ScreenStateManager _stateManager;

        public RestaurantChangedObserver(ScreenStateManager state)
        {
            _stateManager = state;
        }

        public void OnNext(IRestaurant restaurant)
        {
            _stateManager.OnRestaurantCurrencyChanged(restaurant.Currency);
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
