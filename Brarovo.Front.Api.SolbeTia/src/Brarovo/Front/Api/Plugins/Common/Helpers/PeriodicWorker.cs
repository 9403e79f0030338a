/*
 * Runs an action repeatedly on a thread-pool task with a fixed delay between runs until it is
 * cancelled. An Interlocked flag keeps at most one loop alive per instance. The loop reads the
 * interval before each wait, so it can be changed while running. When the loop ends, a
 * continuation disposes the cancellation source and clears the flag, so StartPeriodicWork can be
 * called again and will create a fresh source.
 */
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Plugins.Common.Helpers
{
    public class PeriodicWorker : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PeriodicWorker));
        
        /// <summary>
        /// 1 while a loop task is alive and 0 otherwise; it is changed only through Interlocked so
        /// concurrent starts cannot launch two loops.
        /// </summary>
        private int running = 0;
        private string actionName;
        private Action action;
        private CancellationTokenSource tokenSource;
        private CancellationToken token;
        /// <summary>
        /// The constructor always overwrites this, and its parameter defaults to false, so an
        /// immediate first run is the default behaviour.
        /// </summary>
        private bool waitIntervalBeforeInvoke = true;

        public bool IsRunning => this.running > 0;
        
        public int CheckInterval { get; private set; }

        /// <summary>
        /// The interval is in milliseconds and is passed to Task.Delay. With runNow false, nothing
        /// runs until StartPeriodicWork is called.
        /// </summary>
        public PeriodicWorker(Action action, int checkInterval, bool waitIntervalBeforeInvoke = false, bool runNow = true)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            this.actionName = action.Method.Name;

            _logger.Info($"Action {this.actionName}, interval {checkInterval} ms., waitIntervalBeforeInvoke {waitIntervalBeforeInvoke}, runNow {runNow}");

            this.tokenSource = new CancellationTokenSource();
            this.action = action;
            this.CheckInterval = checkInterval;
            this.waitIntervalBeforeInvoke = waitIntervalBeforeInvoke;
            if (runNow)
                this.StartPeriodicWork();
        }

        public void StartPeriodicWork()
        {
            // CompareExchange returns the old value. A result of 1 means another loop already owns
            // the flag, so this call only logs and returns.
            if (Interlocked.CompareExchange(ref this.running, 1, 0) > 0)
            {
                _logger.Info($"Action: {this.actionName} already started!");
                return;
            }

            _logger.Info($"Action: {this.actionName}, interval {this.CheckInterval} ms.");

            if (this.tokenSource == null)
                this.tokenSource = new CancellationTokenSource();

            this.token = this.tokenSource.Token;
            var cts = this.tokenSource;
            var runToken = this.token;

            Task.Run(async () =>
            {
                try
                {
                    // Without the initial wait, the action runs once at once. For example, with a
                    // 1000 ms interval it runs at about 0, 1000 and 2000 ms; with the wait, the
                    // first run is at about 1000 ms.
                    if (!waitIntervalBeforeInvoke)
                        action();
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Action: {this.actionName} exception", ex);
                }

                while (!runToken.IsCancellationRequested)
                {
                    try
                    {
                        // The interval is read on every pass, so ChangeInterval takes effect from
                        // the next wait. Cancelling interrupts the wait with an exception, which
                        // ends the loop.
                        await Task.Delay(CheckInterval, runToken);
                    }
                    catch (Exception)
                    {
                        _logger.Info($"Action: {this.actionName} cancel requested");
                        break;
                    }

                    try
                    {
                        // Exceptions from the action are logged as warnings and the loop keeps
                        // going, so one failed run does not stop later ones.
                        this.action();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Action: {this.actionName} exception", ex);
                    }
                }
            }, runToken).ContinueWith((x) =>
            {
                // Runs however the loop ended. Clearing the source and then resetting the flag
                // lets a later StartPeriodicWork build a new source and start again.
                cts.Dispose();
                _logger.Info($"Action: {this.actionName} completed");
                if (Interlocked.CompareExchange(ref this.tokenSource, null, cts) == cts)
                {
                    Interlocked.CompareExchange(ref this.running, 0, 1);
                }
            });
        }

        public void ChangeInterval(int interval)
        {
            _logger.Info($"Action: {this.actionName}. Interval {interval} ms.");
            this.CheckInterval = interval;
        }

        public void StopPeriodicWork()
        {
            _logger.Info($"Action: {this.actionName}");

            // Only requests cancellation; the loop stops at its next wait, and the continuation
            // does the cleanup.
            var cts = Interlocked.Exchange(ref this.tokenSource, null);
            if (cts != null)
            {
                cts.Cancel();
                Interlocked.Exchange(ref this.running, 0);
            }
        }

        public void Dispose()
        {
            _logger.Info($"Action: {this.actionName}");
            StopPeriodicWork();
        }
    }
}
