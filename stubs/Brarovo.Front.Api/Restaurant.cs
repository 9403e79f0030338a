// Stand-in for the host program behind the SDK: a small in-memory restaurant read from a plain JSON file
// (stubs/data/restaurant.json). Calls change its state for real; FrontHost prints and drives it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.RemotingHelpers;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Stub
{
    public sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class CashRegister : ICashRegister
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsSessionOpen { get; set; }
        public int ZReports { get; set; }
    }

    public sealed class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid CashRegisterId { get; set; }
        [JsonIgnore] public ICashRegister CashRegister { get; set; }
    }

    public sealed partial class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Pin { get; set; }
        public List<string> Rights { get; set; } = new List<string>();
        public bool IsSessionOpen { get; set; }
        public Dictionary<string, string> PublicExternalData { get; set; } = new Dictionary<string, string>();
        IReadOnlyDictionary<string, string> IUser.PublicExternalData => PublicExternalData;
    }

    public sealed partial class NamedItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public sealed class MenuButton
    {
        public string Menu { get; set; }
        public string Caption { get; set; }
        public Action<IViewManager> Press { get; set; }
    }

    public sealed class ExternalOperation
    {
        public int ModuleId { get; set; }
        public string ServiceName { get; set; }
        public string OperationName { get; set; }
        public Func<object, object> Handler { get; set; }
    }

    public sealed partial class Restaurant : IOperationService, ITerminalsGroup, ITerminalSettings
    {
        private readonly List<MenuButton> buttons = new List<MenuButton>();
        private readonly List<ExternalOperation> operations = new List<ExternalOperation>();
        private readonly ConcurrentDictionary<string, ReplaySubject<string>> notifications = new ConcurrentDictionary<string, ReplaySubject<string>>();

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid MainTerminalId { get; set; }
        public Guid HostTerminalId { get; set; }
        public List<Terminal> Terminals { get; set; } = new List<Terminal>();
        public List<CashRegister> CashRegisters { get; set; } = new List<CashRegister>();
        public List<PointOfSale> PointsOfSale { get; set; } = new List<PointOfSale>();
        public List<User> Users { get; set; } = new List<User>();
        public List<NamedItem> Products { get; set; } = new List<NamedItem>();
        public List<NamedItem> PaymentTypes { get; set; } = new List<NamedItem>();
        public List<NamedItem> DiscountTypes { get; set; } = new List<NamedItem>();
        public bool IsCafeSessionOpen { get; set; }
        public int OrderCounter { get; set; }

        /// <summary>Module id of the plug-in being loaded: its external operations are registered under it.</summary>
        [JsonIgnore] public int CurrentModuleId { get; set; }
        /// <summary>Where the host shows messages (error and notification messages of the plug-ins).</summary>
        [JsonIgnore] public Action<string> Show { get; set; } = Console.WriteLine;
        [JsonIgnore] public List<(string Name, string Message)> SentNotifications { get; } = new List<(string, string)>();
        [JsonIgnore] public IReadOnlyList<MenuButton> Buttons { get { lock (buttons) return buttons.ToList(); } }

        public static Restaurant Load(string path)
        {
            var restaurant = JsonConvert.DeserializeObject<Restaurant>(File.ReadAllText(path));
            foreach (var pos in restaurant.PointsOfSale)
                pos.CashRegister = restaurant.CashRegisters.Single(x => x.Id == pos.CashRegisterId);
            restaurant.DataDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
            return restaurant;
        }

        public ITerminal MainTerminal => Terminals.Single(x => x.Id == MainTerminalId);
        public bool IsMainTerminal => HostTerminalId == MainTerminalId;

        public ITerminalsGroup GetHostTerminalsGroup() => this;
        public ITerminalSettings GetHostTerminalSettings() => this;
        public IEnumerable<ITerminal> GetTerminals() => Terminals;
        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => PointsOfSale;

        public IEnumerable<IUser> GetUsers() => Users;

        public IUser GetUserById(Guid id) => Users.SingleOrDefault(x => x.Id == id)
            ?? throw new ArgumentException($"User {id} not found");

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(x => !string.IsNullOrEmpty(pin) && x.Pin == pin)
                ?? throw new AuthenticationException("Wrong PIN code");
            return new Credentials(user);
        }

        public void OpenPersonalSession(ICredentials credentials, IUser user = null, IRole role = null)
        {
            var target = (User)(user ?? Check(credentials, null));
            if (target.IsSessionOpen)
                throw new ConstraintViolationException($"Personal session of {target.Name} is already open");
            target.IsSessionOpen = true;
        }

        public CashRegisterResult OpenCashRegisterSession(ICashRegister cashRegister, ICredentials credentials)
        {
            Check(credentials, "CashRegister");
            var register = (CashRegister)cashRegister;
            if (register.IsSessionOpen)
                return new CashRegisterResult(false, $"Session of {register.Name} is already open");
            register.IsSessionOpen = true;
            return new CashRegisterResult(true, $"Session of {register.Name} opened");
        }

        public CashRegisterResult DoZReport(ICashRegister cashRegister, bool printReport, ICredentials credentials)
        {
            Check(credentials, "CashRegister");
            var register = (CashRegister)cashRegister;
            if (!register.IsSessionOpen)
                return new CashRegisterResult(false, $"Session of {register.Name} is not open");
            register.IsSessionOpen = false;
            register.ZReports++;
            return new CashRegisterResult(true, $"Z report {register.ZReports} of {register.Name} done");
        }

        public void OpenCafeSession(ICredentials credentials)
        {
            Check(credentials, "CafeSession");
            if (IsCafeSessionOpen)
                throw new ConstraintViolationException("Cafe session is already open");
            IsCafeSessionOpen = true;
            OnCafeSessionOpened();
        }

        public void CloseCafeSession(ICredentials credentials)
        {
            Check(credentials, "CafeSession");
            if (!IsCafeSessionOpen)
                throw new ConstraintViolationException("Cafe session is already closed");
            OnCafeSessionClosing();
            IsCafeSessionOpen = false;
            OnCafeSessionClosed();
        }

        partial void OnCafeSessionOpened();
        partial void OnCafeSessionClosing();
        partial void OnCafeSessionClosed();

        public void ResetOrderCounter()
        {
            if (CashRegisters.Any(x => x.IsSessionOpen))
                throw new ConstraintViolationException("The order counter can't be reset while a cash register session is open");
            OrderCounter = 0;
        }

        private static IUser Check(ICredentials credentials, string right)
        {
            var user = (User)(credentials ?? throw new AuthenticationException("No credentials")).User;
            if (right != null && !user.Rights.Contains(right))
                throw new PermissionDeniedException($"{user.Name} has no right {right}");
            return user;
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
            => AddButton("plugins", caption, vm => callback((vm, null)));

        public IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback)
            => AddButton("service", caption, callback);

        private IDisposable AddButton(string menu, string caption, Action<IViewManager> press)
        {
            var button = new MenuButton { Menu = menu, Caption = caption, Press = press };
            lock (buttons) buttons.Add(button);
            return Disposable.Create(() => { lock (buttons) buttons.Remove(button); });
        }

        public void AddErrorMessage(string message, string source) => Show($"[error message] {source}: {message}");

        public void AddNotificationMessage(string message, string source, TimeSpan timeout) => Show($"[notification message] {source}: {message}");

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, string callerId, int callerChainIndex, Guid callChainId), TResponse> callback,
            SerializationBinder binder = null, ISurrogateSelector surrogateSelector = null)
            => Register(serviceName, operationName, x => callback(((TRequest)x, "FrontHost", 0, Guid.NewGuid())));

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, RemotableFunc<byte[], byte[]> callback)
            => Register(serviceName, operationName, x => callback.Invoke((byte[])x));

        private IDisposable Register(string serviceName, string operationName, Func<object, object> handler)
        {
            var operation = new ExternalOperation { ModuleId = CurrentModuleId, ServiceName = serviceName, OperationName = operationName, Handler = handler };
            lock (operations)
            {
                if (operations.Any(x => x.ServiceName == serviceName && x.OperationName == operationName))
                    throw new ConstraintViolationException($"External operation {serviceName}.{operationName} is already registered");
                operations.Add(operation);
            }
            return Disposable.Create(() => { lock (operations) operations.Remove(operation); });
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int pluginModuleId, string serviceName, string operationName, TRequest request,
            ITerminal terminal = null, SerializationBinder binder = null, ISurrogateSelector surrogateSelector = null)
        {
            ExternalOperation operation;
            lock (operations)
                operation = operations.FirstOrDefault(x => x.ServiceName == serviceName && x.OperationName == operationName
                    && (pluginModuleId == 0 || x.ModuleId == pluginModuleId));
            if (operation == null)
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationNotRegistered,
                    $"External operation {serviceName}.{operationName} of module {pluginModuleId} is not registered");
            return (TResponse)operation.Handler(request);
        }

        public IEnumerable<(int, string, string)> GetExternalOperations()
        {
            lock (operations)
                return operations.Select(x => (x.ModuleId, x.ServiceName, x.OperationName)).ToList();
        }

        public void InvokeExternalNotification(string notificationName, string message)
        {
            lock (SentNotifications) SentNotifications.Add((notificationName, message));
            Subject(notificationName).OnNext(message);
        }

        public IObservable<string> GetExternalNotificationSubscription(string notificationName) => Subject(notificationName);

        /// <summary>Late subscribers get the last message too, as a status notification needs.</summary>
        private ReplaySubject<string> Subject(string name) => notifications.GetOrAdd(name, x => new ReplaySubject<string>(1));

        private sealed class Credentials : ICredentials
        {
            public Credentials(IUser user) => User = user;

            public IUser User { get; }
        }
    }
}
