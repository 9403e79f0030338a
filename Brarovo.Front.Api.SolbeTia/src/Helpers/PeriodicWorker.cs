/*
 * Runs an action over and over on a background task, waiting CheckInterval milliseconds between
 * calls, until it is stopped or disposed. StartPeriodicWork uses an interlocked running flag so
 * that only one loop runs at a time. StopPeriodicWork takes the token source out of its field and
 * cancels it. The loop's continuation disposes that source, and clears the flag only if no newer
 * start has installed a new source. Exceptions thrown by the action are logged and do not end the
 * loop.
 */
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.Helpers
{
    public class PeriodicWorker : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("PeriodicWorker");

        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked, so when starts race, just one of
        /// them begins a loop.
        /// </summary>
        private int running;
        private string actionName;
        private Action action;
        private CancellationTokenSource tokenSource;
        private CancellationToken token;

        public bool IsRunning => running > 0;
        public int CheckInterval { get; private set; }

        /// <summary>
        /// The constructor always overwrites this initializer, and its own default is false.
        /// </summary>
        private bool waitIntervalBeforeInvoke = true;

        /// <summary>
        /// With waitIntervalBeforeInvoke false, the action runs once at once and then after each
        /// interval. With true, the first call waits one interval. With runNow false,
        /// StartPeriodicWork must be called.
        /// </summary>
        public PeriodicWorker(Action action, int checkInterval, bool waitIntervalBeforeInvoke=false, bool runNow = true)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            
            this.actionName = action.Method.Name;
            _logger.Info($"Action {this.actionName}, interval {checkInterval} ms., waitIntervalBeforeInvoke {waitIntervalBeforeInvoke}, runNow {runNow}");

            tokenSource = new CancellationTokenSource();

            this.action = action;
            this.CheckInterval = checkInterval;
            this.waitIntervalBeforeInvoke = waitIntervalBeforeInvoke;

            if (runNow)
            {
                this.StartPeriodicWork();
            }
        }

        public void StartPeriodicWork()
        {
            if (Interlocked.CompareExchange(ref this.running, 1, 0) > 0)
            {
                _logger.Info("Action: " + actionName + " already started!");
                return;
            }

            _logger.Info($"Action: {actionName}, interval {CheckInterval} ms.");

            // A stop leaves the field null, so a restart needs a fresh source.
            if (this.tokenSource == null)
            {
                this.tokenSource = new CancellationTokenSource();
            }

            this.token = tokenSource.Token;
            // Local copies tie this run's loop and continuation to its own source, even after a
            // later stop or start replaces the fields.
            var cts = this.tokenSource;
            var runToken = this.token;

            Task.Run(async () =>
            {
                try
                {
                    if (!this.waitIntervalBeforeInvoke)
                    {
                        this.action.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Action: " + actionName + " exception", ex);
                }

                while (!runToken.IsCancellationRequested)
                {
                    try
                    {
                        // CheckInterval is read on every pass, so ChangeInterval takes effect at
                        // the next wait. Cancelling during the delay throws, and the catch breaks
                        // the loop.
                        await Task.Delay(this.CheckInterval, runToken);
                    }
                    catch (Exception)
                    {
                        _logger.Info("Action: " + actionName + " cancel requested");
                        break;
                    }

                    try
                    {
                        this.action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Action: " + actionName + " exception", ex);
                    }
                }
            }, runToken).ContinueWith((_x) =>
            {
                cts.Dispose();
                _logger.Info("Action: " + actionName + " completed");
                // This compare fails if StopPeriodicWork already nulled the field or a new start
                // replaced it. In that case the running flag belongs to the newer state and is
                // left alone.
                if (Interlocked.CompareExchange(ref tokenSource, null, cts) == cts)
                {
                    Interlocked.CompareExchange(ref this.running, 0, 1);
                }
            });
        }

        public void ChangeInterval(int interval)
        {
            _logger.Info($"Action: {actionName}. Interval {interval} ms.");
            this.CheckInterval = interval;
        }

        public void StopPeriodicWork()
        {
            _logger.Info("Action: " + actionName);
            // The exchange makes repeated stops do nothing. It resets running at once, so a new
            // start can begin while the old loop is still finishing.
            var cts = Interlocked.Exchange(ref tokenSource, null);
            if (cts != null)
            {
                cts.Cancel();
                Interlocked.Exchange(ref this.running, 0);
            }
        }

        public void Dispose()
        {
            _logger.Info("Action: " + actionName);
            this.StopPeriodicWork();
        }
    }
}
