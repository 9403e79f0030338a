// Stand-in for the host SDK's operation service: the calls the plug-ins make on PluginContext.Operations.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.RemotingHelpers;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        // organization
        ITerminalsGroup GetHostTerminalsGroup();
        ITerminalSettings GetHostTerminalSettings();
        IEnumerable<ITerminal> GetTerminals();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();

        // users and sessions
        IEnumerable<IUser> GetUsers();
        IUser GetUserById(Guid id);
        ICredentials AuthenticateByPin(string pin);
        void OpenPersonalSession(ICredentials credentials, IUser user = null, IRole role = null);
        CashRegisterResult OpenCashRegisterSession(ICashRegister cashRegister, ICredentials credentials);
        CashRegisterResult DoZReport(ICashRegister cashRegister, bool printReport, ICredentials credentials);
        void OpenCafeSession(ICredentials credentials);
        void CloseCafeSession(ICredentials credentials);
        void ResetOrderCounter();

        // menus and messages
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback);
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source, TimeSpan timeout);

        // external operations and notifications
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, string callerId, int callerChainIndex, Guid callChainId), TResponse> callback,
            SerializationBinder binder = null, ISurrogateSelector surrogateSelector = null);
        IDisposable RegisterExternalOperation(string serviceName, string operationName, RemotableFunc<byte[], byte[]> callback);
        TResponse CallExternalOperation<TRequest, TResponse>(int pluginModuleId, string serviceName, string operationName, TRequest request,
            ITerminal terminal = null, SerializationBinder binder = null, ISurrogateSelector surrogateSelector = null);
        IEnumerable<(int, string, string)> GetExternalOperations();
        void InvokeExternalNotification(string notificationName, string message);
        IObservable<string> GetExternalNotificationSubscription(string notificationName);
    }
}
