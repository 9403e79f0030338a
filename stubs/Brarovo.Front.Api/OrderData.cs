// Stand-in for the host SDK's orders with their external data, edit sessions, the plug-in's data directory and
// the exceptions of concurrent order changes, as the plug-ins use them.
using System;

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        OrderStatus Status { get; }
    }

    public interface IOrderModifierItem
    {
    }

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

namespace Brarovo.Front.Api
{
    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }
}
