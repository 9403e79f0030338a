// Stand-in for the host SDK's calls that the customer screen plug-in (005) makes: catalogue, order external data,
// kitchen orders, the current order and cafe sessions.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        void AddWarningMessage(string message, string source);
        IProduct GetProductById(Guid id);
        IProduct TryGetProductById(Guid id);
        IEnumerable<IProductSize> GetProductScaleSizes(IProductScale scale);
        bool IsStopListProductSellingRestricted(IProduct product, IProductSize size);
        IReadOnlyList<IAllergenGroup> GetAllergenGroupsByProductIds(Guid[] productIds);
        IEnumerable<IKitchenOrder> GetKitchenOrders();
        IKitchenOrder TryGetKitchenOrderByOrder(IOrder order);
        void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, ExternalDataItem item);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationServiceEditor editor, IViewManager vm)> edit);
        bool IsAllCafeSessionsClosed();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister);
    }
}
