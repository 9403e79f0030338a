// Stand-in for the host SDK's operation service: orders and their external data, custom data, cheque processors.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        // orders
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();

        // custom data, shared by the terminals of the group
        IReadOnlyDictionary<string, string> GetAllCustomData();
        string TryGetCustomData(string key);
        void AddOrUpdateCustomData(string key, string value);
        bool TryRemoveCustomData(string key);

        // cheques
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
    }
}
