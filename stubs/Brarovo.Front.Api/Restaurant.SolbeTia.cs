// Stand-in for the host program behind the SDK, the parts 001 (SolbeTia) uses: the restaurant's ids, tables
// and sections, orders with their payments, payment systems, the pay screen and the notifications.
// Read from restaurant.json like the rest; calls change the state for real. An order changed inside a
// continuous operation is held by it until the operation ends; other callers then get EntityAlreadyInUseException.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Data.Organization
{
    public partial interface ITerminalsGroup
    {
        Guid Id { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public partial interface IUser
    {
        string CellPhone { get; }
    }
}

namespace Brarovo.Front.Api.Stub
{
    public sealed partial class User
    {
        public string CellPhone { get; set; }
    }

    /// <summary>A product, payment or discount type; a payment type names the payment system it is paid with.</summary>
    public sealed partial class NamedItem : IPaymentType, IDiscountType, Data.Assortment.IProduct, IService
    {
        public string PaymentSystemKey { get; set; }
        /// <summary>Where a product is sold (its cash register); none: the host terminal's first point of sale.</summary>
        public Guid? PointOfSaleId { get; set; }
    }

    public sealed class Guest : IGuest
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class Reserve : IReserve
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int GuestsCount { get; set; }
    }

    public sealed class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public int SeatingCapacity { get; set; }
    }

    public sealed class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public IOrderType DefaultOrderType { get; set; }
        public List<Table> Tables { get; set; } = new List<Table>();
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsProcessedExternally { get; set; }
        public ExternalPaymentItemAdditionalData AdditionalData { get; set; }
        public bool IsPrepay { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public IUser Waiter { get; set; }
        public List<ITable> Tables { get; set; } = new List<ITable>();
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ProcessedPaymentsSum => Payments.Where(x => x.Status != PaymentStatus.New).Sum(x => x.Sum);
        public List<IOrderRootItem> Items { get; set; } = new List<IOrderRootItem>();
        public List<IAppliedDiscount> AppliedDiscounts { get; set; } = new List<IAppliedDiscount>();
        public IReserve Reserve { get; set; }
        public List<Guid> CustomerIds { get; set; } = new List<Guid>();
        public List<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        public bool IsFastFoodOrder { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public List<IGuest> Guests { get; set; } = new List<IGuest>();
        public string Comment { get; set; }
        public DateTime? BillTime { get; set; }
        public Guid LastChangedTerminalId { get; set; }
        public List<IDiscountItem> Discounts { get; set; } = new List<IDiscountItem>();
        public ConcurrentDictionary<string, string> ExternalData { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>The continuous operation that holds the order (it changed it), or null.</summary>
        [JsonIgnore] public object HeldBy { get; set; }

        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        IReadOnlyList<IAppliedDiscount> IOrder.AppliedDiscounts => AppliedDiscounts;
        IReadOnlyList<IDiscountItem> IOrder.Discounts => Discounts;
        IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        IReadOnlyList<IGuest> IOrder.Guests => Guests;
    }

    /// <summary>A service item (a paid time, a room), started when it is added.</summary>
    public sealed class OrderServiceItem : IOrderServiceItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public DateTime? PrintTime { get; set; }
        public IGuest Guest { get; set; }
        public IService Service { get; set; }
        public string ServiceCustomName { get; set; }
        public decimal Cost { get; set; }
        public decimal ResultSum => Cost;
        public bool IsStarted { get; set; } = true;
    }

    public sealed class OrderPayScreen : IOrderPayScreen
    {
        public IOrder Order { get; set; }
    }

    public sealed partial class Restaurant : IRestaurant, INotificationService, IIntegrationService, IBillChequePrintingNotification
    {
        private readonly Dictionary<string, IPaymentProcessor> paymentSystems = new Dictionary<string, IPaymentProcessor>();
        private readonly List<Func<Guid, BillCheque>> billChequeHandlers = new List<Func<Guid, BillCheque>>();
        private readonly Subject<IScreen> screenChanged = new Subject<IScreen>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();

        public Guid DepartmentId { get; set; }
        public Guid CrmId { get; set; }
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<Order> Orders { get; set; } = new List<Order>();
        [JsonIgnore] public IScreen CurrentScreen { get; private set; }
        [JsonIgnore] public IReadOnlyCollection<string> PaymentSystemKeys { get { lock (paymentSystems) return paymentSystems.Keys.ToList(); } }

        // organization
        public IRestaurant GetHostRestaurant() => this;
        public ITerminal GetHostTerminal() => Terminals.Single(x => x.Id == HostTerminalId);
        public ITerminal GetTerminalById(Guid id) => Terminals.SingleOrDefault(x => x.Id == id) ?? throw new ArgumentException($"Terminal {id} not found");
        public IEnumerable<ITerminalsGroup> GetTerminalsGroups() => new ITerminalsGroup[] { this };
        public IEnumerable<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group) => Terminals;
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Sections;
        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group) => Sections;
        public ICredentials AuthenticateByUser(IUser user, Guid sessionId) => new Credentials(Users.Single(x => x.Id == user.Id));
        public void AddNotificationMessage(string message, string source) => AddNotificationMessage(message, source, TimeSpan.Zero);
        public void AddErrorMessage(string message, string source, TimeSpan? timeout) => AddErrorMessage(message, source);

        // payment systems
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool shouldConfigurePaymentOnServer, FiscalPaymentTypeGroup fiscalPaymentTypeGroup)
        {
            lock (paymentSystems)
            {
                if (paymentSystems.ContainsKey(paymentProcessor.PaymentSystemKey))
                    throw new ConstraintViolationException($"Payment system {paymentProcessor.PaymentSystemKey} is already registered");
                paymentSystems.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            }
            return Disposable.Create(() => { lock (paymentSystems) paymentSystems.Remove(paymentProcessor.PaymentSystemKey); });
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;
        public string GetPaymentSystemKey(IPaymentType paymentType) => ((NamedItem)paymentType).PaymentSystemKey;

        // orders, reserves, clients, cafe sessions
        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new ArgumentException($"Order {id} not found");
        public IOrder TryGetOrderById(Guid id) { lock (Orders) return Orders.SingleOrDefault(x => x.Id == id); }
        public IEnumerable<IOrder> GetOrders(bool includeDeleted, bool onlyOpened)
        {
            lock (Orders)
                return Orders.Where(x => (includeDeleted || x.Status != OrderStatus.Deleted) && (!onlyOpened || x.Status != OrderStatus.Closed)).ToList();
        }
        public IReserve GetReserveById(Guid id) => TryGetReserveById(id) ?? throw new ArgumentException($"Reserve {id} not found");
        public IReserve TryGetReserveById(Guid id) { lock (Orders) return Orders.Select(x => x.Reserve).FirstOrDefault(x => x?.Id == id); }
        public IClient GetClientById(Guid id) => throw new ArgumentException($"Client {id} not found");

        // order editing: a continuous operation holds each order it changes until it ends
        public void ExecuteContinuousOperation(Action<IOperationService> operation)
        {
            var session = new OperationSession(this);
            try
            {
                operation((IOperationService)session.GetTransparentProxy());
            }
            finally
            {
                session.Ended = true;
                lock (Orders)
                    Orders.Where(x => x.HeldBy == session).ToList().ForEach(x => x.HeldBy = null);
            }
        }

        public void ChangeOrderComment(string comment, IOrder order, ICredentials credentials) => Change(order, x => x.Comment = comment);

        public void ChangeReserveGuestsCount(int guestsCount, IReserve reserve, ICredentials credentials)
        {
            Order order;
            lock (Orders) order = Orders.FirstOrDefault(x => x.Reserve?.Id == reserve.Id) ?? throw new ArgumentException($"Reserve {reserve.Id} not found");
            Change(order, x => ((Reserve)x.Reserve).GuestsCount = guestsCount);
        }

        /// <summary>Sets the order's guest count and adds guests to the order up to it.</summary>
        public void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrder order, ICredentials credentials) => Change(order, x =>
        {
            x.EstimatedGuestsCount = guestsCount;
            while (x.Guests.Count < guestsCount)
                x.Guests.Add(new Guest { Name = $"Guest {x.Guests.Count + 1}" });
        });

        public void StopService(IOrder order, IOrderServiceItem serviceItem, ICredentials credentials) => Change(order, x =>
            ((OrderServiceItem)x.Items.Single(i => i.Id == serviceItem.Id)).IsStarted = false);

        /// <summary>Sends the items to the kitchen: they are printed now.</summary>
        public void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials) => Change(order, x =>
        {
            foreach (var item in x.Items.Where(i => items.Any(p => p.Id == i.Id)))
            {
                if (item.PrintTime != null)
                    throw new ConstraintViolationException($"Item {item.Id} is already printed");
                if (item is OrderProductItem product) product.PrintTime = DateTime.Now;
                if (item is OrderCompoundItem compound) compound.PrintTime = DateTime.Now;
            }
        });

        public void BillOrder(IOrder order, int? guestsCount, ICredentials credentials) => Change(order, x => x.Status = OrderStatus.Bill);

        /// <summary>A split is required when the order's items are sold at more than one point of sale (cash register).</summary>
        public SplitCheck NeedToSplitOrderBeforePayment(IOrder order)
        {
            var points = order.Items.Where(x => !x.Deleted).Select(PointOfSaleOf).Distinct().ToList();
            return new SplitCheck
            {
                CheckSplitRequiredResult = points.Count > 1 ? CheckSplitRequiredResult.Required : CheckSplitRequiredResult.NotRequired,
                PointOfSale = points.FirstOrDefault() ?? PointsOfSale.FirstOrDefault(),
            };
        }

        /// <summary>Leaves on the order the items of its first point of sale and moves the others' items to a new order each.</summary>
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            var parts = new List<Order>();
            Change(order, x =>
            {
                foreach (var group in x.Items.GroupBy(PointOfSaleOf).Skip(1).ToList())
                {
                    var part = new Order { Number = ++OrderCounter, Tables = x.Tables.ToList(), Waiter = x.Waiter, Items = group.ToList(), HeldBy = x.HeldBy };
                    Recount(part);
                    x.Items.RemoveAll(group.Contains);
                    parts.Add(part);
                }
                Recount(x);
                Orders.AddRange(parts);
            });
            parts.ForEach(x => orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(x, EntityEventType.Created)));
            return new[] { GetOrderById(order.Id) }.Concat(parts).ToList();
        }

        private IPointOfSale PointOfSaleOf(IOrderRootItem item)
        {
            var product = (item as IOrderProductItem)?.Product ?? (item as IOrderCompoundItem)?.PrimaryComponent?.Product;
            var id = (product as NamedItem)?.PointOfSaleId;
            return id == null ? PointsOfSale.FirstOrDefault() : PointsOfSale.Single(x => x.Id == id);
        }

        /// <summary>Adds an item to the order (a product, compound or service item), as the terminal's edits do.</summary>
        public void AddItem(IOrder order, IOrderRootItem item) => EditOrder(order, x => x.Items.Add(item));

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData,
            IPaymentDataContext context, IPaymentType paymentType, IOrder order, ICredentials credentials, IPointOfSale pointOfSale)
        {
            var item = new PaymentItem { Type = paymentType, Sum = sum, Status = isProcessed ? PaymentStatus.Processed : PaymentStatus.New, IsProcessedExternally = true, AdditionalData = additionalData };
            Change(order, x => x.Payments.Add(item));
            return item;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => DeletePayment(paymentItem, order, false);
        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => DeletePayment(paymentItem, order, true);

        private void DeletePayment(IPaymentItem paymentItem, IOrder order, bool external) => Change(order, x =>
        {
            var item = x.Payments.Single(p => p.Id == paymentItem.Id);
            if (item.IsProcessedExternally != external)
                throw new ConstraintViolationException($"Payment {item.Type.Name} is {(external ? "not " : "")}an external payment");
            if (item.Status != PaymentStatus.New)
                throw new ConstraintViolationException($"Payment {item.Type.Name} is {item.Status}");
            x.Payments.Remove(item);
        });

        public void PayOrder(IOrder order, bool isProcessed, ICredentials credentials, IPointOfSale pointOfSale) => Change(order, x =>
        {
            if (x.Payments.Sum(p => p.Sum) < x.ResultSum)
                throw new ConstraintViolationException($"Order {x.Number} is not fully paid");
            x.Payments.ForEach(p => p.Status = PaymentStatus.Confirmed);
            x.Status = OrderStatus.Closed;
            x.CloseTime = DateTime.Now;
        });

        /// <summary>Deletes the order: it leaves the operative orders and the plug-ins are told it is removed.</summary>
        public void DeleteOrder(IOrder order)
        {
            Change(order, x => x.Status = OrderStatus.Deleted, EntityEventType.Removed);
        }

        /// <summary>Adds an order and tells the plug-ins.</summary>
        public Order AddOrder(Order order)
        {
            lock (Orders)
            {
                order.Number = ++OrderCounter;
                Orders.Add(order);
            }
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Created));
            return order;
        }

        private void Change(IOrder order, Action<Order> change, EntityEventType eventType = EntityEventType.Updated)
        {
            var stored = (Order)GetOrderById(order.Id);
            lock (Orders)
            {
                if (stored.HeldBy != null && stored.HeldBy != OperationSession.Current)
                    throw new EntityAlreadyInUseException($"Order {stored.Number} is being edited in another operation");
                if (stored.Status == OrderStatus.Closed || stored.Status == OrderStatus.Deleted)
                    throw new ConstraintViolationException($"Order {stored.Number} is {stored.Status}");
                change(stored);
                stored.HeldBy = OperationSession.Current;
            }
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(stored, eventType));
        }

        /// <summary>
        /// The operation service a continuous operation hands its callback: the restaurant's own calls, made in the
        /// name of the operation. Once the operation has ended its service answers RemotingException, as a
        /// disconnected remote service does.
        /// </summary>
        private sealed class OperationSession : RealProxy
        {
            [ThreadStatic] private static OperationSession current;
            private readonly Restaurant restaurant;

            public OperationSession(Restaurant restaurant) : base(typeof(IOperationService)) => this.restaurant = restaurant;

            public static OperationSession Current => current;
            public bool Ended { get; set; }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                if (Ended)
                    return new ReturnMessage(new RemotingException("The continuous operation has ended"), call);
                var previous = current;
                current = this;
                try
                {
                    return new ReturnMessage(call.MethodBase.Invoke(restaurant, call.Args), null, 0, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException ex)
                {
                    return new ReturnMessage(ex.InnerException, call);
                }
                finally
                {
                    current = previous;
                }
            }
        }

        // screens and notifications
        /// <summary>Shows a screen (the pay screen of an order, or null for none) and tells the plug-ins.</summary>
        public void ShowScreen(IScreen screen)
        {
            CurrentScreen = screen;
            screenChanged.OnNext(screen);
        }

        public IObservable<IScreen> ScreenChanged => screenChanged;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening => cafeSessionOpening;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => cafeSessionClosing;
        public IBillChequePrintingNotification BillChequePrinting => this;

        public IDisposable Subscribe(Func<Guid, BillCheque> handler)
        {
            lock (billChequeHandlers) billChequeHandlers.Add(handler);
            return Disposable.Create(() => { lock (billChequeHandlers) billChequeHandlers.Remove(handler); });
        }

        // integration
        public string GetApplicationVersion() => typeof(Restaurant).Assembly.GetName().Version.ToString();
    }
}
