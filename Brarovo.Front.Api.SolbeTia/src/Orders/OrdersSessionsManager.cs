/*
 * Keeps an order locked inside a continuous host operation until the lock is released or a UTC
 * deadline passes. Each block is tracked in three concurrent maps keyed by order id: a semaphore,
 * the operation's session and the deadline. BlockOrder ends any earlier block, registers a
 * zero-count semaphore and a deadline, and then starts the operation, which sets the order
 * comment, publishes the session and waits. UnblockOrder releases the semaphore, and
 * RefreshOrderBlock moves the deadline. BlockOrderByRequest handles websocket block requests
 * through payment flags and the external BeginPayment call instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.Plugins.Common.Helpers;
using Brarovo.Front.Api.SolbeTia.Models.ReqResp;

using Brarovo.Front.Api.SolbeTia.WebSocket;
using static Brarovo.Front.Api.SolbeTia.LorbebexPaymentProcessor;

namespace Brarovo.Front.Api.SolbeTia.Orders;

public class OrdersSessionsManager : IDisposable
{
    /// <summary>
    /// An entry in semaphores marks an active block, and whichever path removes that entry does the
    /// cleanup.
    /// </summary>
    private ConcurrentDictionary<Guid, Semaphore> semaphores = new();
    private ConcurrentDictionary<Guid, IOperationService> sessions = new();
    private ConcurrentDictionary<Guid, DateTime> refreshTimes = new();
    private readonly string? crmId;
    private static readonly PluginLogger _logger = new("OrdersSessionsManager");

    public OrdersSessionsManager() => crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();

    public void Dispose()
    {
        foreach (var sm in semaphores) sm.Value?.Dispose();
    }

    /// <summary>
    /// Returns null until the host operation has started and published its session, and again after
    /// the block ends.
    /// </summary>
    public IOperationService? GetOrderSession(IOrder order) => sessions.TryGetValue(order.Id, out var v) ? v : null;
    public IOperationService? GetOrderSession(Guid orderId) => sessions.TryGetValue(orderId, out var v) ? v : null;

    /// <summary>
    /// Returns true only when no station is given and no payment is awaited; every other path
    /// returns false with result filled in. For example, station "abc" gives INVALID_INPUT, and a
    /// valid station whose BeginPayment call returns text gives ORDER_NOT_FOUND.
    /// </summary>
    public bool BlockOrderByRequest(WebSocketRequest request, string? crmId, out CommandHandleResult result)
    {
        result = new CommandHandleResult();
        var station = request.data?.GetValue("station")?.ToString();
        Guid terminalId = Guid.Empty;
        if (station != null && !Guid.TryParse(station, out terminalId))
        {
            result.success = false;
            result.errorCode = "INVALID_INPUT";
            result.description = $"CrmId: {crmId}. Invalid station={station}. Must be Guid";
            return false;
        }

        if (station == null && OrderPayInfo.wait_for_payment)
        {
            OrderPayInfo.payment_started = true;
            result.success = true;
            result.description = $"CrmId: {crmId}. Order was blocked successfully";
            result.data = new { crmId };
            return false;
        }

        if (station == null)
            return true;

        var terminal = PluginContext.Operations.GetTerminalById(terminalId);
        // An empty or null reply from BeginPayment means success. Any other text is reported as
        // ORDER_NOT_FOUND.
        var error = PluginContext.Operations.CallExternalOperation<string, string>(SolbeTia.MODULE_ID,
            SolbeTia.ServiceName, "BeginPayment", null, terminal);
        if (string.IsNullOrEmpty(error))
        {
            OrderPayInfo.payment_started = true;
            result.success = true;
            result.description = $"CrmId: {crmId}. Order was blocked successfully";
            result.data = new { crmId };
            return false;
        }

        result.success = false;
        result.errorCode = "ORDER_NOT_FOUND";
        result.description = $"CrmId: {crmId}. Order not found";
        result.data = new { crmId };
        return false;
    }

    public void BlockOrder(IOrder order, int seconds)
    {
        // Ending any earlier block first lets its waiting operation finish before the new block
        // registers.
        UnblockOrderInternal(order.Id);
        var sm = new Semaphore(0, 1);
        semaphores.TryAdd(order.Id, sm);
        refreshTimes.TryAdd(order.Id, DateTime.UtcNow.AddSeconds(seconds));
        _logger.InfoOrder($"Order blocked for {seconds} seconds", order, "BlockOrder");

        // The lambda runs inside the host operation, and the session stays usable only while the
        // lambda waits below.
        PluginContext.Operations.ExecuteContinuousOperation(os =>
        {
            os.ChangeOrderComment("Order editing by Lorbebex...", os.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
            sessions.AddOrUpdate(order.Id, os, (old, _) => os);
            var released = WaitForReleaseOrTimeout(order.Id, sm);
            _logger.InfoOrder(
                released ? "Order editing operation completed: semaphore released" : "Order editing operation completed: semaphore wait timed out",
                order, "BlockOrder");
            
            // Removes the entry only if it still holds this semaphore. If UnblockOrderInternal or
            // a newer BlockOrder has taken it, that path owns disposal, and the newer block's
            // entries are left alone.
            if (((ICollection<KeyValuePair<Guid, Semaphore>>)semaphores).Remove(new KeyValuePair<Guid, Semaphore>(order.Id, sm)))
            {
                sm.Dispose();
                refreshTimes.TryRemove(order.Id, out _);
                sessions.TryRemove(order.Id, out _);
            }
        });
    }

    public void UnblockOrder(Guid id)
    {
        if (UnblockOrderInternal(id))
        {
            _logger.Info($"Order {id} unblocked", "UnblockOrder");
        }
    }

    /// <summary>
    /// Only extends an active block. The waiting loop sees the new deadline within one second.
    /// </summary>
    public void RefreshOrderBlock(Guid orderId, int seconds)
    {
        if (!semaphores.ContainsKey(orderId))
        {
            _logger.InfoOrder($"Cannot refresh order block: no active block",
                orderId, "RefreshOrderBlock");
            return;
        }

        refreshTimes[orderId] = DateTime.UtcNow.AddSeconds(seconds);
        _logger.InfoOrder($"Order block refreshed for {seconds} seconds",
            orderId, "RefreshOrderBlock");
    }
    
    /// <summary>
    /// Waits in chunks of at most one second so that refreshed or removed deadlines are noticed.
    /// With 2.5 seconds left, it waits 1, 1 and 0.5 seconds and then returns false. A release or a
    /// disposal returns true.
    /// </summary>
    private bool WaitForReleaseOrTimeout(Guid orderId, Semaphore sm)
    {
        while (true)
        {
            if (!refreshTimes.TryGetValue(orderId, out var expire)) return false;
            var remaining = expire - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return false;

            var waitChunk = remaining > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : remaining;

            try
            {
                if (sm.WaitOne(waitChunk)) return true; // Semaphore was released before the timeout expired
            }
            catch (ObjectDisposedException)
            {
                return true; // Semaphore was released and disposed by UnblockOrderInternal
            }
        }
    }
    
    /// <summary>
    /// Removes the deadline first so the waiting loop cannot continue, then releases the semaphore
    /// to wake the waiter, then disposes it. A waiter that touches the disposed semaphore counts it
    /// as released. Returns whether a block existed.
    /// </summary>
    private bool UnblockOrderInternal(Guid id)
    {
        refreshTimes.TryRemove(id, out _);

        // It's important that if such a semaphore existed, we Release it and try to Dispose.
        var unblocked = semaphores.TryRemove(id, out var sm);
        if (unblocked)
            try
            {
                sm?.Release();
                _logger.InfoOrder("Order semaphore released, operation completed", id, "UnblockOrderInternal");
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error while releasing order semaphore", id, ex, "UnblockOrderInternal");
            }
            finally
            {
                sm?.Dispose();
                sessions.TryRemove(id, out _);
            }

        return unblocked;
    }
}
