// Stand-in for the host SDK's notification and integration services. The stand-in
// restaurant behind PluginContext.Operations provides them too.
using System;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public static partial class PluginContext
    {
        public static INotificationService Notifications => Operations as INotificationService;
        public static IIntegrationService Integration => Operations as IIntegrationService;
    }

    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IPaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenUpdated { get; }
        IObservable<decimal> ChangeSumChanged { get; }
        IObservable<IRestaurant> RestaurantChanged { get; }
        IObservable<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
        IBillChequePrintingNotification BillChequePrinting { get; }
    }

    /// <summary>Lets a plug-in add its parts to a bill cheque while the host prints it.</summary>
    public interface IBillChequePrintingNotification
    {
        IDisposable Subscribe(Func<Guid, BillCheque> handler);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetApplicationVersion();
        string GetDataStorageDirectoryPath();
    }
}
