/*
 * Lets ListStorage find and remove stored items by their order id.
 */
using Newtonsoft.Json;
using System;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
}
