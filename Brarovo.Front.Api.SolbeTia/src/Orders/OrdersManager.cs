/*
 * Keeps an in-memory cache that maps restaurant table ids to the ids of the orders on them, so
 * GetAllOrdersForTable can answer without scanning every order. Init does work only on the main
 * terminal. There it loads the table ids, subscribes to order-change and cafe-session events,
 * fills the cache from current orders and starts a background consumer task. Order-change
 * callbacks enqueue OrderAction items, and the consumer drains them to remove deleted orders and
 * move orders between tables. Session closing clears the cache and session opening refills it.
 * Dispose cancels the consumer and releases the subscriptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Models;

namespace Brarovo.Front.Api.SolbeTia.Orders
{
    public class OrdersManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(OrdersManager));
        /// <summary>
        /// Created only in Init on the main terminal, so it stays null otherwise; Dispose therefore
        /// uses null-conditional calls.
        /// </summary>
        private CancellationTokenSource cts;
        
        /// <summary>
        /// Stays empty unless Init has run on the main terminal.
        /// </summary>
        public IReadOnlyList<Guid> Tables => tables;
        
        /// <summary>
        /// Keyed by table id. The dictionary only protects key access, so each inner list is
        /// guarded by locking that list itself.
        /// </summary>
        private ConcurrentDictionary<Guid, List<Guid>> tableOrders = new ConcurrentDictionary<Guid, List<Guid>>();
        /// <summary>
        /// Hands actions from notification callbacks (producers) to HandleOrderActionsProcess
        /// (consumer).
        /// </summary>
        private BlockingCollection<OrderAction> ordersActions = new BlockingCollection<OrderAction>();
        /// <summary>
        /// A stack makes Dispose release subscriptions in the reverse of the order they were made.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private List<Guid> tables = new List<Guid>();
        
        private bool isMainTerminal;

        public OrdersManager()
        {
            // Read once at construction; on any other terminal Init does nothing.
            isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        }
        
        public void Init()
        {
            if (isMainTerminal)
            {                
                cts = new CancellationTokenSource();
                
                tables = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables).Select(a => a.Id).ToList();
                
                // Subscribing before the initial fill means that changes arriving while the cache
                // is being filled are queued, not missed.
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(c => OrderChanged(c)));
                subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(_ => ClearTableOrders()));
                subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(_ => InitTablesOrders()));
                
                InitTablesOrders();
                // Cancelling this token makes GetConsumingEnumerable throw, which ends the task.
                Task.Run(() => HandleOrderActionsProcess(cts.Token), cts.Token);
            }
        }

        private void InitTablesOrders()
        {
            _logger.Info("Fill orders cache", nameof(InitTablesOrders));
            
            // Groups orders by their first table, with table-less orders under Guid.Empty, and
            // keeps only groups whose key is a known table. Each group replaces any existing
            // entry. Example: two orders on table A plus one without a table yields a single A
            // entry holding two ids.
            foreach (var orders in PluginContext.Operations.GetOrders(false, true).ToList().GroupBy(x => x.Tables.FirstOrDefault()?.Id ?? Guid.Empty).Where(g => tables.Contains(g.Key)))
                tableOrders[orders.Key] = new List<Guid>(orders.Select(o => o.Id));
        }

        private void AddOrderAction(OrderAction orderAction)
        {
            if (orderAction == null) 
                throw new ArgumentNullException(nameof(orderAction));
            
            // The result is ignored.
            ordersActions.TryAdd(orderAction);
        }

        private void HandleOrderActionsProcess(CancellationToken token)
        {
            // Blocks until an action arrives, then handles actions one at a time in queue order.
            foreach (var orderAction in ordersActions.GetConsumingEnumerable(token))
            {
                try
                {  
                    // Strips the id from every table list that holds it.
                    if (orderAction.IsDeleted)
                    {
                        _logger.Info($"Handle delete of order: {orderAction.OrderId}", nameof(HandleOrderActionsProcess));
                        
                        foreach (var a in tableOrders.Where(x => x.Value.Contains(orderAction.OrderId)))
                            lock (a.Value) a.Value.Remove(orderAction.OrderId);
                    }
                    else if (!tableOrders.Any(a => a.Key == orderAction.TableId && a.Value.Contains(orderAction.OrderId)))
                    {
                        // Reached only when the order is not already listed under the reported
                        // table; the fresh order is fetched so its current tables are used.
                        var order = PluginContext.Operations.TryGetOrderById(orderAction.OrderId);
                        
                        if (order == null)
                        {
                            tableOrders.TryRemove(orderAction.OrderId, out _);
                            continue;
                        }

                        var tableId = order.Tables[0].Id;

                        _logger.InfoOrder($"Add order to table {tableId}", order, nameof(HandleOrderActionsProcess));
                        
                        // Moves the order: for example, if it went from T1 to T2, T1 drops the id
                        // and T2 gains it below. Entries under Guid.Empty are left untouched.
                        foreach (var old in tableOrders.Where(x => x.Value.Contains(order.Id)))
                        {
                            if (old.Key != Guid.Empty && !order.Tables.ToList().Exists(a => a.Id == old.Key))
                            {
                                _logger.InfoOrder($"Delete order from table {old.Key}", order, nameof(HandleOrderActionsProcess));

                                lock (old.Value) old.Value.Remove(order.Id);
                            } 
                        }

                        if (tableOrders.TryGetValue(order.Tables[0].Id, out var value))
                        {
                            lock (value) value.Add(order.Id);
                        }
                        else
                        {
                            tableOrders[order.Tables[0].Id] = new List<Guid> { order.Id};
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as an order with no tables, is logged and the loop
                    // continues with the next action.
                    _logger.Error("Error while handling order actions", ex, nameof(HandleOrderActionsProcess));
                }
            }
        }

        private void ClearTableOrders()
        {
            _logger.Info("Clear orders cache", nameof(ClearTableOrders));

            tableOrders.Clear();
        }

        private void OrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                // Tables[0] throws for an order with no tables; the catch below logs it and
                // nothing is queued.
                AddOrderAction(new OrderAction
                {
                    OrderId = args.Entity.Id,
                    TableId = args.Entity.Tables[0].Id,
                    IsDeleted = args.EventType == EntityEventType.Removed
                });
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error while handling order change", args.Entity, ex, nameof(OrderChanged));
            }
        }

        public List<IOrder> GetAllOrdersForTable(Guid tableId)
        {
            if (tableOrders.TryGetValue(tableId, out var orderIds))
            {
                // Copies the list under its lock so the lookups below cannot race with the
                // consumer.
                lock (orderIds) orderIds = orderIds.ToList();
                _logger.Info($"Orders ids on table {tableId}: {string.Join(",", orderIds)}", nameof(GetAllOrdersForTable));
                
                // Removes duplicate ids and drops ids whose orders can no longer be fetched.
                var orders = orderIds.Distinct().Select(orderId => PluginContext.Operations.TryGetOrderById(orderId)).Where(o => o != null).ToList();
                
                _logger.Info($"Found {orders.Count} braratro orders on table {tableId}", nameof(GetAllOrdersForTable));
                
                return orders;
            }
            
            // Returned for an unknown table, or when the cache is not filled.
            return new List<IOrder>();
        }
        
        public void Dispose()
        {
            cts?.Cancel();
            cts?.Dispose();

            // Pops in reverse subscription order.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }
    }
}
