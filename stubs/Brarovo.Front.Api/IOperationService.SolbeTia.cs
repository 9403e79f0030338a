// Stand-in for the host SDK's operation service: the calls 001 (SolbeTia) makes on PluginContext.Operations.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        // organization
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        ITerminal GetTerminalById(Guid id);
        IEnumerable<ITerminalsGroup> GetTerminalsGroups();
        IEnumerable<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group);
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group);
        ICredentials AuthenticateByUser(IUser user, Guid sessionId);
        void AddNotificationMessage(string message, string source);
        void AddErrorMessage(string message, string source, TimeSpan? timeout);

        // payment systems
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool shouldConfigurePaymentOnServer, FiscalPaymentTypeGroup fiscalPaymentTypeGroup);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);

        // orders, reserves, clients, cafe sessions
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IEnumerable<IOrder> GetOrders(bool includeDeleted, bool onlyOpened);
        IReserve GetReserveById(Guid id);
        IReserve TryGetReserveById(Guid id);
        IClient GetClientById(Guid id);
        IEnumerable<ICafeSession> GetCafeSessions();

        // order editing
        void ExecuteContinuousOperation(Action<IOperationService> operation);
        void ChangeOrderComment(string comment, IOrder order, ICredentials credentials);
        void ChangeReserveGuestsCount(int guestsCount, IReserve reserve, ICredentials credentials);
        void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrder order, ICredentials credentials);
        void StopService(IOrder order, IOrderServiceItem serviceItem, ICredentials credentials);
        void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials);
        void BillOrder(IOrder order, int? guestsCount, ICredentials credentials);
        SplitCheck NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData,
            IPaymentDataContext context, IPaymentType paymentType, IOrder order, ICredentials credentials, IPointOfSale pointOfSale);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool isProcessed, ICredentials credentials, IPointOfSale pointOfSale);
    }
}

namespace Brarovo.Front.Api.Data.DataTransferObjects
{
    public enum CheckSplitRequiredResult { NotRequired, Required }

    /// <summary>Whether an order must be split between cash registers before it is paid, and where it is paid.</summary>
    public sealed class SplitCheck
    {
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; set; }
        public IPointOfSale PointOfSale { get; set; }
    }
}
