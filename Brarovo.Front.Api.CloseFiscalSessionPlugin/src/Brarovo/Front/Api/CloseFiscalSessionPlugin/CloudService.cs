/*
 * Handles a cloud request to open or close the terminal's fiscal session for one user.
 * FiscalOperation first resolves the user's pin. It then opens a session or runs a Z-report on the
 * first point of sale's cash register. The outcome becomes a StateRequest, which is sent to the
 * cloud set-status endpoint and passed to SendState, which forwards it to other plugins and
 * terminals. In kiosk mode a successful register operation is followed by a retried open or close
 * of the cafe session, and the state is reported again. Failures after the pin check are logged
 * and reported as an error state rather than thrown.
 */
using System;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.CloudApi.Client;
using Newtonsoft.Json;
using Brarovo.Front.Api.CloseFiscalSessionPlugin.Properties;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.CloseFiscalSessionPlugin
{
    public class CloudService
    {
        /// <summary>
        /// Created once per CloudService and reused for every set-status call this instance makes.
        /// </summary>
        private readonly CloudApiClient cloudClient = new CloudApiClient();

        /// <summary>
        /// request.type selects open or close; any other value does nothing beyond resolving and
        /// checking the pin. The steps before the switch are not wrapped in a try, so an exception
        /// there propagates to the caller.
        /// </summary>
        [CloudOperation]
        public void FiscalOperation(Request request)
        {
            PluginContext.Log.Info("Request: " + request.type + " " + request.user);
            var pos = PluginContext.Operations.GetHostTerminalPointsOfSale();
            // The cash register of the first point of sale on this terminal, or null when there is
            // none.
            var cashRegister = pos.FirstOrDefault()?.CashRegister;
            var user = PluginContext.Operations.GetUserById(request.user);

            var publicData = user.PublicExternalData;
            // The stored hash comes from the user's public external data; a missing key gives
            // null.
            var hash = publicData.ContainsKey("AUTH_HASH") ? publicData["AUTH_HASH"] : null;
            PluginContext.Log.Info("AUTH_HASH present: " + !string.IsNullOrEmpty(hash));
            
            string pin = request.pin;
            // Pin precedence: with no stored hash, the configured default pin replaces whatever
            // the request sent. With a hash, the request pin is used if given; otherwise the hash
            // is decoded on the line below.
            if (string.IsNullOrEmpty(hash))
            {
                PluginContext.Log.Info("Hash is empty, using default pin");
                pin = Settings.Default.pin;
            }

            // With a stored hash and no request pin, the pin is the hash read as Base64 and
            // decoded as UTF-8. Invalid Base64 throws FormatException here, outside any try.
            pin = pin ?? System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(hash));
            PluginContext.Log.Info("User pin resolved");

            // Fetched once here and read again only after a close, to decide whether this is the
            // main terminal.
            var settings = PluginContext.Operations.GetHostTerminalSettings();
            // A trial authentication: if the resolved pin is rejected, the configured default pin
            // is used from here on. The credentials returned are discarded, because each later
            // operation authenticates again with the current pin.
            try
            {
                PluginContext.Log.Info("Check pin code");
                PluginContext.Operations.AuthenticateByPin(pin);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                PluginContext.Log.Info("Chang pin to default pin");
                pin = Settings.Default.pin;
            }

            switch (request.type)
            {
                case "open":
                    try
                    {
                        PluginContext.Log.Info("Try to open personal session");
                        // Opens the fiscal session on the register with fresh credentials. A
                        // failure reported through result.Success still takes the normal reporting
                        // path, while a thrown exception goes to the outer catch.
                        var result = PluginContext.Operations.OpenCashRegisterSession(
                            cashRegister,
                            PluginContext.Operations.AuthenticateByPin(pin));
                        PluginContext.Log.Info("Result is " + JsonConvert.SerializeObject(result));
                        var state = new StateRequest()
                        {
                            type = "open",
                            errorMessage = result.Message,
                            status = result.Success ? "success" : "error"
                        };
                        // The cloud report is wrapped on its own, so a failed call is only logged
                        // and does not send a successful open into the error path below.
                        try
                        {
                            cloudClient.CallWeb<StateRequest>("/api/internal/business-day/front-terminal/set-status",
                                state);
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error(ex.ToString());
                        }

                        SendState(state);

                        // Runs only in kiosk mode and only after the register opened: the cafe
                        // session is opened too, with up to Settings.Default.tries attempts. With
                        // the defaults of 5 tries and 5 seconds, a run that keeps failing sleeps
                        // four times, about 20 seconds, and reports error on the fifth attempt.
                        if (Settings.Default.kiosk && result.Success)
                        {
                            for (int i = 0; i < Settings.Default.tries; i++)
                            {
                                PluginContext.Log.Info("OpenCafeSession");
                                try
                                {
                                    // If the user has no personal session, one is opened before
                                    // the cafe session.
                                    if (!user.IsSessionOpen)
                                    {
                                        PluginContext.Log.Info("Personal session is closed for user " + user.Name +
                                                               ". Trying to open");
                                        PluginContext.Operations.OpenPersonalSession(
                                            PluginContext.Operations.AuthenticateByPin(pin), null, null);
                                    }

                                    PluginContext.Operations.OpenCafeSession(
                                        PluginContext.Operations.AuthenticateByPin(pin));
                                    // On success the unchanged success state is sent to the cloud
                                    // again and the loop ends. If this call throws, the general
                                    // catch below treats it as a failed attempt.
                                    cloudClient.CallWeb<StateRequest>(
                                        "/api/internal/business-day/front-terminal/set-status", state);
                                    break;
                                }
                                catch (ConstraintViolationException ex)
                                {
                                    // A constraint violation whose message says "already open"
                                    // counts as done: the success state is re-sent and retrying
                                    // stops.
                                    if (ex.Message.Contains("already open"))
                                    {
                                        cloudClient.CallWeb<StateRequest>(
                                            "/api/internal/business-day/front-terminal/set-status", state);
                                        break;
                                    }
                                    PluginContext.Log.Info(ex.ToString());
                                    // On the last attempt the state is switched to error with this
                                    // message and sent; earlier attempts wait tries_interval and
                                    // retry. A throw from this send is not caught inside the loop
                                    // and reaches the outer catch.
                                    if (i == Settings.Default.tries - 1)
                                    {
                                        PluginContext.Log.Error(ex.ToString());
                                        state.status = "error";
                                        state.errorMessage = ex.Message;
                                        cloudClient.CallWeb<StateRequest>(
                                            "/api/internal/business-day/front-terminal/set-status", state);
                                    }
                                    else
                                    {
                                        Thread.Sleep(Settings.Default.tries_interval);
                                    }
                                }
                                catch (PermissionDeniedException)
                                {
                                    // Permission and authentication failures switch to the default
                                    // pin and use up an attempt. They do not wait or report, so
                                    // the next pass retries at once as the default user.
                                    PluginContext.Log.Info("Changing user to default pin");
                                    pin = Settings.Default.pin;
                                }
                                catch (AuthenticationException)
                                {
                                    PluginContext.Log.Info("Changing user to default pin");
                                    pin = Settings.Default.pin;
                                }
                                catch (Exception ex)
                                {
                                    PluginContext.Log.Info(ex.ToString());
                                    if (i == Settings.Default.tries - 1)
                                    {
                                        PluginContext.Log.Error(ex.ToString());
                                        state.status = "error";
                                        state.errorMessage = ex.Message;
                                        cloudClient.CallWeb<StateRequest>(
                                            "/api/internal/business-day/front-terminal/set-status", state);
                                    }
                                    else
                                    {
                                        Thread.Sleep(Settings.Default.tries_interval);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception from the open steps above ends here and is reported as an
                        // open error, both to the cloud and through SendState.
                        var state = new StateRequest()
                        {
                            type = "open",
                            errorMessage = ex.Message,
                            status = "error"
                        };
                        try
                        {
                            cloudClient.CallWeb<StateRequest>("/api/internal/business-day/front-terminal/set-status",
                                state);
                        }
                        catch (Exception callEx)
                        {
                            PluginContext.Log.Error(callEx.ToString());
                        }

                        SendState(state);
                    }
                    break;
                case "close":
                    try
                    {
                        // Runs before the Z-report. Its own failures are only logged, so they
                        // never stop the close.
                        CallSberbank();

                        // In kiosk mode a personal session is opened first if the user has none.
                        if (Settings.Default.kiosk && !user.IsSessionOpen)
                        {
                            PluginContext.Log.Info("Personal session is closed for user " + user.Name +
                                                   ". Trying to open");
                            PluginContext.Operations.OpenPersonalSession(
                                PluginContext.Operations.AuthenticateByPin(pin), null, null);
                        }

                        // cashRegister is null when the terminal has no point of sale.
                        // Dereferencing it here then throws, and the outer catch reports a close
                        // error.
                        PluginContext.Log.Info("Close session " + cashRegister.Name);

                        // Closes the fiscal day with a Z-report. As with open, result.Success
                        // decides the reported status, and a throw goes to the outer catch.
                        var result = PluginContext.Operations.DoZReport(cashRegister, true,
                            PluginContext.Operations.AuthenticateByPin(pin));

                        PluginContext.Log.Info("Result is " + JsonConvert.SerializeObject(result));

                        var state = new StateRequest()
                        {
                            type = "close",
                            errorMessage = result.Message,
                            status = result.Success ? "success" : "error"
                        };

                        try
                        {

                            cloudClient.CallWeb<StateRequest>("/api/internal/business-day/front-terminal/set-status",
                                state);
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error(ex.ToString());
                        }

                        SendState(state);

                        // Mirrors the kiosk loop of the open case, closing the cafe session
                        // instead, with the same attempt count, interval and pin fallback.
                        if (Settings.Default.kiosk && result.Success)
                        {
                            for (int i = 0; i < Settings.Default.tries; i++)
                            {
                                PluginContext.Log.Info("CloseCafeSession");
                                try
                                {
                                    PluginContext.Operations.CloseCafeSession(
                                        PluginContext.Operations.AuthenticateByPin(pin));
                                    cloudClient.CallWeb<StateRequest>(
                                        "/api/internal/business-day/front-terminal/set-status", state);
                                    break;
                                }
                                catch (ConstraintViolationException ex)
                                {
                                    // The substring "already close" also matches messages
                                    // containing "already closed"; either case counts as done.
                                    if (ex.Message.Contains("already close"))
                                    {
                                        cloudClient.CallWeb<StateRequest>(
                                            "/api/internal/business-day/front-terminal/set-status", state);
                                        break;
                                    }
                                    PluginContext.Log.Info(ex.ToString());
                                    if (i == Settings.Default.tries - 1)
                                    {
                                        PluginContext.Log.Error(ex.ToString());
                                        state.status = "error";
                                        state.errorMessage = ex.Message;
                                        cloudClient.CallWeb<StateRequest>(
                                            "/api/internal/business-day/front-terminal/set-status", state);
                                    }
                                    else
                                    {
                                        Thread.Sleep(Settings.Default.tries_interval);
                                    }
                                }
                                catch (PermissionDeniedException)
                                {
                                    // As in the open loop, these switch to the default pin and
                                    // retry immediately without reporting.
                                    PluginContext.Log.Info("Changing user to default pin");
                                    pin = Settings.Default.pin;
                                }
                                catch (AuthenticationException)
                                {
                                    PluginContext.Log.Info("Changing user to default pin");
                                    pin = Settings.Default.pin;
                                }
                                catch (Exception ex)
                                {
                                    PluginContext.Log.Info(ex.ToString());
                                    if (i == Settings.Default.tries - 1)
                                    {
                                        PluginContext.Log.Error(ex.ToString());
                                        state.status = "error";
                                        state.errorMessage = ex.Message;
                                        cloudClient.CallWeb<StateRequest>(
                                            "/api/internal/business-day/front-terminal/set-status", state);
                                    }
                                    else
                                    {
                                        Thread.Sleep(Settings.Default.tries_interval);
                                    }
                                }
                            }
                        }

                        // Runs only after a successful Z-report and only on the main terminal: the
                        // order counter is reset, with up to 5 attempts. Each failure, including
                        // the fifth, is followed by a 30-second sleep, so five failures block this
                        // thread for 150 seconds.
                        if (result.Success && settings.IsMainTerminal)
                        {
                            for (int i = 0; i < 5; i++)
                            {
                                try
                                {
                                    PluginContext.Log.Info("ResetOrderCounter " + (i + 1));
                                    PluginContext.Operations.ResetOrderCounter();
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    PluginContext.Log.Error(ex.ToString());
                                    Thread.Sleep(30000);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reports any exception from the close steps as a close error, the same
                        // way the open case does.
                        var state = new StateRequest()
                        {
                            type = "close",
                            errorMessage = ex.Message,
                            status = "error"
                        };
                        try
                        {
                            cloudClient.CallWeb<StateRequest>("/api/internal/business-day/front-terminal/set-status",
                                state);
                        }
                        catch (Exception callEx)
                        {
                            PluginContext.Log.Error(callEx.ToString());
                        }

                        SendState(state);
                    }

                    break;
            }


        }

        /// <summary>
        /// When send_close_session is set, calls another plugin's CloseSession operation with an
        /// empty string argument; the numeric first argument is passed as given. Any exception is
        /// logged and swallowed.
        /// </summary>
        private void CallSberbank()
        {
            try
            {
                if (!Settings.Default.send_close_session)
                {
                    return;
                }
                PluginContext.Log.Info("CallExternalOperation CloseSession");
                PluginContext.Operations.CallExternalOperation<string, string>(
                    21030118,
                    "Brarovo.Front.Api.SberbankPlugin",
                    "CloseSession",
                    "");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Spreads a finished state to the rest of the front system. On the main terminal an
        /// external notification is raised on a background task. This method does not wait for that
        /// task, and its errors are only logged inside it. Everything after the notification runs
        /// only when send_state is set.
        /// </summary>
        private void SendState(StateRequest state)
        {

            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        PluginContext.Log.Info("InvokeExternalNotification");
                        PluginContext.Operations.InvokeExternalNotification(
                            "Brarovo.Front.Api.CloseFiscalSessionPlugin.FiscalState",
                            JsonConvert.SerializeObject(state));
                        PluginContext.Log.Info("InvokeExternalNotification finished");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                });
            }

            // This check comes after the notification, so the main terminal raises it even with
            // send_state off.
            if (!Settings.Default.send_state)
            {
                return;
            }

            // Each plugin call has its own try, so a failure in one does not stop the next.
            try
            {
                PluginContext.Log.Info("CallExternalOperation TimeRecorderTd10Plugin");
                PluginContext.Operations.CallExternalOperation<String, String>(
                    21053809,
                    "Brarovo.Front.Api.TimeRecorderTd10Plugin",
                    "FiscalState",
                    JsonConvert.SerializeObject(state));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            
            try
            {
                PluginContext.Log.Info("CallExternalOperation SelnoviaPlguin");
                PluginContext.Operations.CallExternalOperation<String, String>(
                    21016318,
                    "Brarovo.Front.Api.SelnoviaPlugin",
                    "FiscalState",
                    JsonConvert.SerializeObject(state));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

            // Only success states are broadcast and saved as last_state, so an error state never
            // overwrites the saved one.
            if (state.status == "success")
            {
                PluginContext.Log.Info("CallExternalOperation  Brarovo.Front.Api.Lightning FIscalState");
                // The same serialized text is saved and sent on each pass, once per terminal
                // returned.
                foreach (var terminal in PluginContext.Operations.GetTerminals())
                {
                    PluginContext.Log.Info("Checking " + terminal.Name);
                    try
                    {
                        String text = JsonConvert.SerializeObject(state);
                        // last_state is user-scoped and persisted with Save before the call, so it
                        // is stored even when the call then fails.
                        Settings.Default.last_state = text;
                        Settings.Default.Save();
                        PluginContext.Operations.CallExternalOperation<String, String>(
                            21051601,
                            "Brarovo.Front.Api.Lightning",
                            "FiscalState",
                            text
                        );
                    }
                    catch (ExternalOperationCallingException)
                    {
                        // This exception is logged as the operation not being registered on that
                        // terminal; any other error is logged in full.
                        PluginContext.Log.Error("On terminal " + terminal.Name + " operation is not registered");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
        }
    }
}
