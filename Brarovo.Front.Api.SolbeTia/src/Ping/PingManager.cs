/*
 * Sends a periodic status ping for the plugin. The constructor captures the host restaurant and
 * terminal-group identifiers once. When a socket-state callback is supplied, it starts a
 * PeriodicWorker that runs BackgroundPingProcess; each run reads the callback's current WebSocket
 * state and description and posts them through PingClient. Dispose releases the client first and
 * then the worker.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Ping.Models;
using Brarovo.Front.Api.SolbeTia.SessionReport;
using Brarovo.Front.Api.SolbeTia.Setting;

namespace Brarovo.Front.Api.SolbeTia.Ping
{
    internal class PingManager : IDisposable
    {
        /// <summary>
        /// Interval handed to PeriodicWorker between background pings.
        /// </summary>
        private const int PING_INTERVAL = 60000;
        
        private readonly PingClient client;
        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;
        /// <summary>
        /// Called on every ping, so each request carries the socket state at that moment; when it
        /// is null, no worker is created and no ping is ever sent.
        /// </summary>
        private readonly Func<(WebSocketState state, string description)> socketStateFunc;
        private readonly PeriodicWorker pingWorker;
        /// <summary>
        /// Disposed in reverse push order by Dispose; it holds only the ping worker, and only when
        /// one was created.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public PingManager(SettingsManager settingsManager, Func<(WebSocketState state, string description)> socketStateFunc)
        {
            this.socketStateFunc = socketStateFunc;
            client = new PingClient(settingsManager);
            
            // organizationId and crmId become null when the host restaurant is null, while the
            // terminal group is read without a null check.
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            // Guards BackgroundPingProcess, which invokes socketStateFunc without checking it for
            // null.
            if (socketStateFunc != null)
            {
                // Pushed onto subscriptions so Dispose stops the background pings.
                pingWorker = new PeriodicWorker(BackgroundPingProcess, PING_INTERVAL, true, true);
                subscriptions.Push(pingWorker);
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            
            while(subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }
        
        private void BackgroundPingProcess()
        {
            // Read fresh on each tick rather than cached, so a socket that drops between pings is
            // reported on the next run.
            var (webSocketState, webSocketDescription) = socketStateFunc.Invoke();

            // A new id per request, so every ping is a separate message with the identifiers
            // captured in the constructor.
            var request = new PluginPingRequest
            {
                id = Guid.NewGuid(),
                terminalId = terminalId,
                organizationId = organizationId,
                crmId = crmId,
                State = new PluginState 
                { 
                    WebSocket = new PluginWebSocketState 
                    {
                        State = webSocketState,
                        Description = webSocketDescription
                    } 
                }
            };
            
            client.SendPing(request);
        }
    }
}
