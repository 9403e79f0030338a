/*
 * Registers a payment type and, if configured, a discount type in RMS by sending activation
 * requests to the cloud API until the type appears, success is reported, retries run out or the
 * run is cancelled. Register checks whether the payment already exists, handles the optional
 * discount first and then activates the payment only if the discount did not fail. Both
 * activations share RegisterSystem's retry loop and the single cancellation source that Register
 * replaces and Dispose cancels. Results are kept in the two nullable flags, where null means no
 * attempt or check was made.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.PaymentRegister.Models;
using Brarovo.Front.Api.SolbeTia.PaymentRegister.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.SolbeTia.PaymentRegister
{
    public sealed class PaymentRegisterProcessor : IDisposable
    {
        /// <summary>
        /// Logs under this class's name; all progress, retries and failures of a run go through it.
        /// </summary>
        private readonly PluginLogger _logger = new PluginLogger(nameof(PaymentRegisterProcessor));
        private const string PAYMENT_ACTIVATE_URL = "api/internal/plugin-payment-configurator/configuration-activate";
        private const string DISCOUNT_ACTIVATE_URL = "api/internal/plugin-payment-configurator/configuration-activate";
        private const string SUCCESS_STATE         = "success";
        private const string ERROR_STATE           = "error";

        private readonly PaymentRegisterOptions _options;
        private readonly string _terminalId;
        /// <summary>
        /// Replaced on every Register call and cancelled by Dispose; RegisterSystem's loop runs
        /// only while this exists and is not cancelled.
        /// </summary>
        private CancellationTokenSource _cts;
        private readonly CloudApiClient _cloudClient;

        /// <summary>
        /// Null until discount registration is checked or attempted; false blocks payment
        /// activation within the same Register call.
        /// </summary>
        public bool? DiscountRegistered { get; private set; } = null;
        public bool? PaymentRegistered { get; private set; } = null;

        public PaymentRegisterProcessor(PaymentRegisterOptions options)
        {
            // Null when the host has no terminal.
            _terminalId = PluginContext.Operations.GetHostTerminal()?.Id.ToString();
            _options = options;
            ValidateOptions();

            _cloudClient = new CloudApiClient();
        }

        /// <summary>
        /// Throws ArgumentNullException when options are missing or PaymentSystemName is null or
        /// empty, so construction fails before any client is created.
        /// </summary>
        private void ValidateOptions()
        {
            if (_options == null)
                throw new ArgumentNullException(nameof(_options));
            if (string.IsNullOrEmpty(_options.PaymentSystemName))
                throw new ArgumentNullException(nameof(PaymentRegisterOptions.PaymentSystemName));
        }

        public async Task Register()
        {
            _logger.Info($"Options: {JsonConvert.SerializeObject(_options)}");

            // Cancelling the previous source makes a still-running loop from an earlier call leave
            // and return false.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            try
            {
                // The lookup uses the payment system key, not the name; a match ends the run
                // before any discount work.
                if (IsPaymentExists(_options.PaymentSystemKey))
                {
                    _logger.Info($"Payment type with key '{_options.PaymentSystemKey}' already exists in RMS, skipping registration");
                    PaymentRegistered = true;
                    return;
                }

                // Without a payment configuration id nothing is registered, not even a configured
                // discount.
                if (!NeedsPaymentRegistration())
                {
                    _logger.Info("Payment registration not needed");
                    return;
                }

                if (NeedsDiscountRegistration())
                {
                    if (IsDiscountExists(_options.DiscountSystemName))
                    {
                        _logger.Info($"Discount type '{_options.DiscountSystemName}' already exists in RMS, skipping discount registration");
                        DiscountRegistered = true;
                    }
                    else
                    {
                        await RegisterDiscountInternalProcess();
                    }
                }

                // Activation runs when the discount was not configured (null) or is registered
                // (true). Example: the discount activation hits its retry limit, the flag becomes
                // false and the payment is skipped.
                if (PaymentRegistered != true && DiscountRegistered != false)
                {
                    await RegisterPaymentInternalProcess();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while registering payment system '{_options.PaymentSystemName}': {ex}");
                throw;
            }
        }

        /// <summary>
        /// Reached only after NeedsDiscountRegistration, so the id's Value has been checked.
        /// </summary>
        private async Task RegisterDiscountInternalProcess()
        {
            var result = await RegisterSystem(
                DISCOUNT_ACTIVATE_URL,
                _options.DiscountConfigurationId.Value,
                _options.DiscountSystemName,
                IsDiscountExists,
                "Discount");
            DiscountRegistered = result;
        }

        /// <summary>
        /// Reached only after NeedsPaymentRegistration has confirmed the id.
        /// </summary>
        private async Task RegisterPaymentInternalProcess()
        {
            var result = await RegisterSystem(
                PAYMENT_ACTIVATE_URL,
                _options.PaymentConfigurationId.Value,
                _options.PaymentSystemKey,
                IsPaymentExists,
                "Payment");
            PaymentRegistered = result;
        }

        /// <summary>
        /// Each pass first checks existence, so a type created by other means also counts as
        /// success. A null or error state increments the counter and waits RepeatRequestIntervalMs;
        /// any other non-success state waits IntervalMs without counting.
        /// </summary>
        private async Task<bool> RegisterSystem(string url, Guid configurationId, string systemName, Func<string, bool> isSystemExists, string systemType)
        {
            _logger.Info($"Start for {systemType} system (Name: '{systemName}', ConfigurationId: '{configurationId}'). Url: {url}");

            var retryCount = 0;
            string state = null;
            var firstCorrelationId = Guid.NewGuid();

            while (_cts?.IsCancellationRequested == false)
            {
                try
                {
                    if (isSystemExists(systemName))
                    {
                        _logger.Info($"{systemType} '{systemName}' now exists in RMS");
                        return true;
                    }

                    // The check comes before sending. With MaxRetries 3, failures bring the
                    // counter to 1, 2, 3 and 4, so four requests go out before false is returned.
                    // A value of 0 or less means no limit, ending only on success or cancellation.
                    if (_options.MaxRetries > 0 && retryCount > _options.MaxRetries)
                    {
                        _logger.Error($"Max retries ({_options.MaxRetries}/{_options.MaxRetries}) exceeded for {systemType} registration");
                        return false;
                    }

                    // Each request gets a new correlation id.
                    state = SendActivateRequest(Guid.NewGuid(), url, configurationId);
                    _logger.Info($"{systemType} '{systemName}' activation response state: {state ?? "<NULL>"}");

                    if (state == null || state == ERROR_STATE)
                    {
                        retryCount++;
                        _logger.Warn($"{systemType} '{systemName}' activation failed. State: {state ?? "<NULL>"}. Retry count: {retryCount}");
                    }

                    if (state == SUCCESS_STATE)
                    {
                        _logger.Info($"{systemType} '{systemName}' activation succeeded");
                        return true;
                    }

                    // A cancelled token makes Delay throw; the catch logs it and the loop
                    // condition then fails, returning false.
                    await Task.Delay(string.IsNullOrEmpty(state) || state == ERROR_STATE
                        ? _options.RepeatRequestIntervalMs
                        : _options.IntervalMs, _cts.Token);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and the next iteration starts at once with no delay.
                    _logger.Error($"Error during {systemType} '{systemName}' registration: {ex}");
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the response state, null for a null response, or ERROR_STATE when the call
        /// throws, so transport failures count as retries.
        /// </summary>
        private string SendActivateRequest(Guid? correlationId, string url, Guid configurationId)
        {
            _logger.Info($"Sending activate request for configurationId: {configurationId}. CorrelationId: {correlationId?.ToString() ?? "<NULL>"}");

            var request = new PaymentRegisterRequest
            {
                ConfigurationId = configurationId
            };

            try
            {
                var additionalHeaders = new Dictionary<string, string>();
                var settings = new CallSettings(correlationId, _options.RequestTimeout, additionalHeaders);
                var response = _cloudClient.CallWeb<PaymentRegisterRequest, PaymentRegisterResponse>(url, request, settings, null);
                return response?.State;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while sending activate request ('{correlationId?.ToString() ?? "<NULL>"}') for configurationId: {configurationId}", ex);
                return ERROR_STATE;
            }
        }

        /// <summary>
        /// True when any payment type's system key equals the given key; a null list counts as
        /// none.
        /// </summary>
        private bool IsPaymentExists(string paymentKey)
        {
            var paymentTypes = PluginContext.Operations.GetPaymentTypes();
            if (paymentTypes == null) return false;

            return paymentTypes.Any(pt =>
            {
                return PluginContext.Operations.GetPaymentSystemKey(pt) == paymentKey;
            });
        }

        /// <summary>
        /// Matches by exact, case-sensitive name.
        /// </summary>
        private bool IsDiscountExists(string discountName)
        {
            var discountTypes = PluginContext.Operations.GetDiscountTypes();
            if (discountTypes == null) return false;

            return discountTypes.Any(dt => dt.Name == discountName);
        }

        /// <summary>
        /// A missing or empty id means no discount is configured.
        /// </summary>
        private bool NeedsDiscountRegistration()
        {
            return _options.DiscountConfigurationId.HasValue && _options.DiscountConfigurationId != Guid.Empty;
        }

        private bool NeedsPaymentRegistration()
        {
            return _options.PaymentConfigurationId.HasValue && _options.PaymentConfigurationId != Guid.Empty;
        }

        /// <summary>
        /// Setting the source to null also stops RegisterSystem's loop, whose condition is false
        /// when the source is null.
        /// </summary>
        public void Dispose()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }
}
