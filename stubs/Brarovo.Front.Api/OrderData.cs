// Stand-in for the host SDK's external data of orders, as the plug-ins keep it.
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
