// Stand-in for the host SDK's orders with their external data, edit sessions and the exception of a concurrent
// order change, as the plug-ins use them.
using System;

namespace Brarovo.Front.Api.Data.Orders
{
    /// <summary>A value a plug-in keeps on an order under its own key.</summary>
    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }
        public bool IsPublic { get; }
    }
}

namespace Brarovo.Front.Api.Editors
{
    using Brarovo.Front.Api.Data.Orders;

    public interface IEditSession
    {
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order);
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }
}
