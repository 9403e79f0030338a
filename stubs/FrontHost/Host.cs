// Stand-in for the host program: loads one plug-in dll, creates its IFrontPlugin class as the host does and
// plays the host's part through typed commands, one per line (README lists them).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Stub;

namespace FrontHost
{
    public sealed partial class Host : ILog
    {
        private readonly TextReader input;
        private readonly TextWriter output;
        private IFrontPlugin plugin;

        public Host(TextReader input, TextWriter output, string dataDirectory)
        {
            this.input = input;
            this.output = output;
            Restaurant = Restaurant.Load(Path.Combine(dataDirectory, "restaurant.json"));
            Restaurant.Show = Print;
            PluginContext.Initialize(Restaurant, this, message => Print($"[shutdown] {message}"));
            Cloud = new CloudConnector(Restaurant, Path.Combine(dataDirectory, "cloud.json"));
        }

        public Restaurant Restaurant { get; }
        public CloudConnector Cloud { get; }

        public void Load(string pluginPath)
        {
            var assembly = Assembly.LoadFrom(pluginPath);
            Restaurant.PluginName = Path.GetFileNameWithoutExtension(pluginPath);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray(); }
            var type = types.Single(IsPluginClass);
            Restaurant.CurrentModuleId = type.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId ?? 0;
            Print($"Loading plug-in {type.FullName} (licence module {Restaurant.CurrentModuleId})");
            try
            {
                plugin = (IFrontPlugin)Activator.CreateInstance(type);
                Print("Plug-in created");
            }
            catch (TargetInvocationException ex)
            {
                Print($"Plug-in constructor failed: {ex.InnerException}");
            }
            Cloud.Connect();
        }

        /// <summary>A type that can't be loaded here (one that needs WPF, under Mono) is not the plug-in's class.</summary>
        private static bool IsPluginClass(Type type)
        {
            try { return typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract; }
            catch (TypeLoadException) { return false; }
        }

        /// <summary>Runs the commands until quit or the end of the input.</summary>
        public void Run()
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                Print($"> {line}");
                if (line == "quit")
                    break;
                try
                {
                    Execute(line);
                }
                catch (Exception ex)
                {
                    Print($"error: {ex.GetType().Name}: {ex.Message}");
                }
            }
            plugin?.Dispose();
        }

        private void Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, 2);
            var rest = words.Length > 1 ? words[1] : "";
            var args = rest.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "buttons":
                    foreach (var button in Restaurant.Buttons)
                        Print($"{button.Menu}: {button.Caption}");
                    break;
                case "press":
                case "service":
                    var menu = words[0] == "press" ? "plugins" : "service";
                    var pressed = Restaurant.Buttons.FirstOrDefault(x => x.Menu == menu && x.Caption == rest)
                        ?? throw new ArgumentException($"No button {rest} in the {menu} menu");
                    pressed.Press(new ConsoleViewManager(this));
                    break;
                case "call":
                    Print($"result: {Restaurant.CallExternalOperation<string, string>(0, args[0], args[1], args.Length > 2 ? args[2] : "")}");
                    break;
                case "notify":
                    Restaurant.InvokeExternalNotification(args[0], args.Length > 1 ? rest.Substring(args[0].Length + 1) : "");
                    break;
                case "cloud":
                    var body = args.Length > 1 ? rest.Substring(args[0].Length + 1) : "";
                    Restaurant.CallExternalOperation<string, string>(0, "CloudApiIn", args[0], body);
                    break;
                case "answer":
                    Cloud.SetAnswer(args[0], int.Parse(args[1]), args.Length > 2 ? args[2] : "{}");
                    break;
                case "cafe":
                    var credentials = Restaurant.AuthenticateByPin(args[1]);
                    if (args[0] == "open") Restaurant.OpenCafeSession(credentials);
                    else Restaurant.CloseCafeSession(credentials);
                    break;
                case "sleep":
                    Thread.Sleep(int.Parse(rest));
                    break;
                case "state":
                    PrintState();
                    break;
                case "order":
                    CreateOrder(rest);
                    break;
                case "extdata":
                    SetExternalData(args);
                    break;
                case "cheque":
                    PrintCheque(args);
                    break;
                case "table":
                    OpenTable(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "reserve":
                    Current.Reserve = new Reserve { GuestsCount = int.Parse(args[0]) };
                    break;
                case "delete":
                    Restaurant.DeleteOrder(Current);
                    break;
                case "orders":
                    PrintOrders();
                    break;
                case "bill":
                    PrintBill(args);
                    break;
                case "delivery":
                    OpenDelivery(args);
                    break;
                case "add":
                    AddProduct(args);
                    break;
                case "modifier":
                    AddModifier(args);
                    break;
                case "compound":
                    AddCompound(args);
                    break;
                case "serviceitem":
                    AddService(args);
                    break;
                case "remove":
                    RemoveItem(rest);
                    break;
                case "note":
                    NoteItem(rest);
                    break;
                case "comment":
                    CommentOrder(rest);
                    break;
                case "discount":
                    ChangeDiscount(args);
                    break;
                case "screen":
                    ShowScreen(args);
                    break;
                case "pay":
                    Pay(args);
                    break;
                case "close":
                    Restaurant.CloseOrder(Current);
                    break;
                case "terminal":
                    ChangeTerminal(rest);
                    break;
                case "stoplist":
                    ChangeStopList(args);
                    break;
                case "currency":
                    Restaurant.ChangeCurrency(rest);
                    break;
                default:
                    throw new ArgumentException($"Unknown command {words[0]}");
            }
        }

        private void PrintState()
        {
            foreach (var register in Restaurant.CashRegisters)
                Print($"cash register {register.Name}: session {(register.IsSessionOpen ? "open" : "closed")}, Z reports {register.ZReports}");
            Print($"cafe session: {(Restaurant.IsCafeSessionOpen ? "open" : "closed")}");
            Print($"order counter: {Restaurant.OrderCounter}");
            foreach (var user in Restaurant.Users)
                Print($"user {user.Name}: personal session {(user.IsSessionOpen ? "open" : "closed")}");
            foreach (var operation in Restaurant.GetExternalOperations())
                Print($"external operation: {operation.Item1} {operation.Item2} {operation.Item3}");
            foreach (var processor in Restaurant.ChequeTaskProcessors)
                Print($"cheque task processor: {processor.GetType().FullName}");
            lock (Restaurant.SentNotifications)
                foreach (var notification in Restaurant.SentNotifications)
                    Print($"notification: {notification.Name} {notification.Message}");
            lock (Cloud.Posted)
                foreach (var posted in Cloud.Posted)
                    Print($"cloud: {posted.Route} {posted.Body}");
        }

        public string ReadAnswer()
        {
            var answer = input.ReadLine()?.Trim();
            Print($"< {answer}");
            return answer;
        }

        public void Print(string text)
        {
            lock (output)
            {
                output.WriteLine(text);
                output.Flush();
            }
        }

        void ILog.Info(string message) => Print($"[info] {message}");
        void ILog.Warn(string message) => Print($"[warn] {message}");
        void ILog.Error(string message) => Print($"[error] {message}");
        void ILog.Error(string message, Exception exception) => Print($"[error] {message} ({exception?.GetType().Name}: {exception?.Message})");
    }
}
