// Stand-in for the host SDK's cheque types: the cheque task the host prints for an order, and the cheque task
// processor a plug-in registers to change it before it is printed (IOperationService.RegisterChequeTaskProcessor).
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    public sealed class CashRegisterChequeExtensions
    {
        /// <summary>The order whose refund this cheque is, when it is a past order (of a closed cafe session).</summary>
        public Guid? PastOrderId { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public sealed class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public sealed class ChequeTask
    {
        public Guid OrderId { get; set; }
        public bool IsCancellation { get; set; }
        public bool IsRefund { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public sealed class PostResult
    {
    }

    /// <summary>What a processor changes in the cheque; null leaves it as it is.</summary>
    public sealed class BeforeDoChequeActionResult
    {
        public List<ChequeSale> Sales { get; set; }
    }
}

namespace Brarovo.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
    }
}
