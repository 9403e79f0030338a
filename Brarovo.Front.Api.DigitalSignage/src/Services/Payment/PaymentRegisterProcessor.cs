/*
 * Makes sure a payment type, and optionally a discount, exist in the host system by asking the
 * cloud API to activate their configurations and then polling until they appear. RegisterPayment
 * checks the payment first, then handles the discount, and activates the payment only when no
 * discount was needed or the discount succeeded; RegisterDiscount runs the discount step alone.
 * Both public calls share one cancellation source, so a new call stops polling left over from an
 * earlier one, and Dispose stops it for good. Results are reported through the PaymentRegistered
 * and DiscountRegistered properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;

namespace Brarovo.Front.Api.DigitalSignage.Services.Payment
{
	/// <summary>
	/// Settings for one registration run; the interval values are milliseconds, and a MaxRetries of
	/// zero or less removes the retry limit.
	/// </summary>
	public sealed class PaymentRegisterOptions
	{
		/// <summary>
		/// Кол-во попыток регистрации.
		/// </summary>
		public int MaxRetries { get; set; } = 5;

		/// <summary>
		/// Задержка, перед повторением запроса в случае неудачного выполнения.
		/// </summary>
		public int RepeatRequestIntervalMs { get; set; } = 5000;

		/// <summary>
		/// Задержка перед отправкой запроса.
		/// </summary>
		public int IntervalMs { get; set; } = 2000;

		/// <summary>
		/// Таймаут запроса.
		/// </summary>
		public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Название типа оплаты.
		/// </summary>
		public string PaymentSystemName { get; set; }

		/// <summary>
		/// Guid конфигурации типа оплаты.
		/// </summary>
		public Guid PaymentConfigurationId { get; set; }

		/// <summary>
		/// Название скидки (опционально).
		/// </summary>
		public string DiscountSystemName { get; set; }

		/// <summary>
		/// Guid конфигурации скидки (опционально).
		/// </summary>
		public Guid DiscountConfigurationId { get; set; }
	}

	/// <summary>
	/// Сервис для регистрации платежей и скидок.
	/// </summary>
	public sealed class PaymentRegisterProcessor : IDisposable
	{
		private readonly IPluginLogger _logger;
		private const string PAYMENT_ACTIVATE_URL = "api/internal/plugin-payment-configurator/configuration-activate";
		private const string DISCOUNT_ACTIVATE_URL = "api/internal/plugin-payment-configurator/configuration-activate";

		private const string SUCCESS_STATE = "success";
		private const string ERROR_STATE = "error";
		private readonly List<string> ExpectedResponses = new List<string> { "pending", "queued", "in_progress", SUCCESS_STATE, ERROR_STATE };

		private readonly PaymentRegisterOptions _options;
		private readonly string _terminalId;
		/// <summary>
		/// Replaced at the start of each public call and cancelled by Dispose; its token drives the
		/// polling loop and its delays in RegisterSystem.
		/// </summary>
		private CancellationTokenSource _cts;
		private readonly CloudApiClient _cloudClient;
		private readonly IPluginOperationsProvider _operationsProvider;
		private bool _disposed;

		/// <summary>
		/// Null means no discount step has run, true means the discount exists, and false means its
		/// registration failed, which then blocks payment registration.
		/// </summary>
		public bool? DiscountRegistered { get; private set; }
		public bool PaymentRegistered { get; private set; }

		/// <summary>
		/// Создаёт экземпляр сервиса регистрации.
		/// </summary>
		/// <param name="options">Опции регистрации (название и GUID конфигурации типа оплаты обязательны).</param>
		/// <param name="operationsProvider">Провайдер операций (опционально). Если не задан — используется PluginContext.Operations.</param>
		/// <param name="logger">Провайдер логирования (опционально). Если не задан — используется PluginContextLogger.</param>
		public PaymentRegisterProcessor(PaymentRegisterOptions options, IPluginOperationsProvider operationsProvider = null, IPluginLogger logger = null)
		{
			// The operations provider is resolved before the terminal id is read, because that
			// read goes through it; the options are validated only after both.
			_options = options ?? throw new ArgumentNullException(nameof(options));
			_operationsProvider = operationsProvider ?? new PluginContextOperationsProvider();
			_cloudClient = new CloudApiClient();
			_terminalId = _operationsProvider.GetTerminalId();
			_logger = logger ?? new PluginContextLogger();

			ValidateOptions();
		}

		/// <summary>
		/// Only the payment name and configuration id are mandatory; an empty discount id simply
		/// turns the discount step off.
		/// </summary>
		private void ValidateOptions()
		{
			if (string.IsNullOrEmpty(_options.PaymentSystemName))
			{
				throw new ArgumentNullException(nameof(_options.PaymentSystemName));
			}

			if (_options.PaymentConfigurationId == Guid.Empty)
			{
				throw new ArgumentException(nameof(_options.PaymentConfigurationId));
			}
		}

		/// <summary> Регистрирует тип оплаты (и скидку, если необходимо) </summary>
		public async Task RegisterPayment()
		{
			if (_disposed) throw new ObjectDisposedException(nameof(PaymentRegisterProcessor));
			_logger.Info($"Options: {Newtonsoft.Json.JsonConvert.SerializeObject(_options)}");
			// Cancelling the previous source stops any polling loop still running from an earlier
			// call before a fresh source is created.
			_cts?.Cancel();
			_cts?.Dispose();
			_cts = new CancellationTokenSource();

			try
			{
				if (IsPaymentExists(_options.PaymentSystemName))
				{
					_logger.Info($"Payment type '{_options.PaymentSystemName}' already exists in RMS, skipping registration");
					PaymentRegistered = true;
					return;
				}

				if (NeedsDiscountRegistration())
				{
					if (IsDiscountExists(_options.DiscountSystemName))
					{
						_logger.Info($"Discount '{_options.DiscountSystemName}' already exists in RMS, skipping discount registration");
						DiscountRegistered = true;
					}
					else
					{
						await RegisterDiscountInternalProcess();
					}
				}

				// Payment activation runs only if no earlier call already succeeded and the
				// discount is either not needed (null) or registered (true).
				if (!PaymentRegistered && DiscountRegistered != false)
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
		/// Регистрирует только скидку. Если DiscountConfigurationId не задан — возвращает немедленно.
		/// </summary>
		public async Task RegisterDiscount()
		{
			if (_disposed) throw new ObjectDisposedException(nameof(PaymentRegisterProcessor));
			_logger.Info($"Discount-only registration. Options: {Newtonsoft.Json.JsonConvert.SerializeObject(_options)}");
			_cts?.Cancel();
			_cts?.Dispose();
			_cts = new CancellationTokenSource();

			try
			{
				// An empty discount configuration id makes this call a no-op that leaves
				// DiscountRegistered unchanged.
				if (!NeedsDiscountRegistration())
				{
					_logger.Info("DiscountConfigurationId is empty. Skipping discount registration.");
					return;
				}

				if (IsDiscountExists(_options.DiscountSystemName))
				{
					_logger.Info($"Discount '{_options.DiscountSystemName}' already exists in RMS, skipping discount registration");
					DiscountRegistered = true;
					return;
				}

				await RegisterDiscountInternalProcess();
			}
			catch (Exception ex)
			{
				_logger.Info($"Error while registering discount '{_options.DiscountSystemName}': {ex}");
				throw;
			}
		}

		#region Internal

		/// <summary>
		/// Stores the polling result; a false value here later blocks payment activation in
		/// RegisterPayment.
		/// </summary>
		private async Task RegisterDiscountInternalProcess()
		{
			bool result = await RegisterSystem(
				PAYMENT_ACTIVATE_URL,
				_options.DiscountConfigurationId,
				_options.DiscountSystemName,
				IsDiscountExists,
				"Discount");

			DiscountRegistered = result;
		}

		private async Task RegisterPaymentInternalProcess()
		{
			PaymentRegistered = await RegisterSystem(
				DISCOUNT_ACTIVATE_URL,
				_options.PaymentConfigurationId,
				_options.PaymentSystemName,
				IsPaymentExists,
				"Payment");
		}

		/// <summary> Отправляет запрос на регистрацию (скидки или платежа) и возвращает true в случае успеха </summary>
		private async Task<bool> RegisterSystem(
			string url,
			Guid configurationId,
			string systemKey,
			Func<string, bool> isSystemExists,
			string systemType)
		{
			_logger.Info($"Start for {systemType} system (Key: '{systemKey}', ConfigurationId: '{configurationId}'). Url: {url}");

			// If Dispose has already cleared the source, an already-cancelled token is used, so
			// the loop below never runs and the method returns false.
			var token = _cts?.Token ?? new CancellationToken(true);
			int retryCount = 0;
			while (!token.IsCancellationRequested)
			{
				try
				{
					// Existence is rechecked on every pass, so the loop succeeds as soon as the
					// type appears, whatever the last response said.
					if (isSystemExists(systemKey))
					{
						_logger.Info($"{systemType} system '{systemKey}' now exists in RMS");
						return true;
					}

					// The check runs before sending, so with MaxRetries 5 the sixth failed
					// response makes retryCount 6 and ends the loop, allowing six failed requests
					// in all; pending states never count.
					if (_options.MaxRetries > 0 && retryCount > _options.MaxRetries)
					{
						_logger.Error($"Max retries ({_options.MaxRetries}/{_options.MaxRetries}) exceeded for {systemType} registration");
						return false;
					}

					var correlationId = Guid.NewGuid();
					var response = SendActivateRequest(correlationId, url, configurationId);
					_logger.Info($"{systemType} activation response state: {response ?? "<NULL>"}");

					// Null and error count as failed attempts and fall through to the longer
					// repeat delay; pending, queued and in-progress add nothing to the count.
					if (response == null || response == ERROR_STATE)
					{
						retryCount++;
						_logger.Warn($"{systemType} activation failed. State: {response ?? "<NULL>"}. Retry count: {retryCount}");
					}

					// Any state outside the expected list ends registration at once with false,
					// without retrying.
					if (response != null && !ExpectedResponses.Contains(response))
					{
						_logger.Error("Unexpected response code");
						return false;
					}

					if (response == SUCCESS_STATE)
					{
						_logger.Info($"{systemType} activation succeeded");
						return true;
					}

					// With the defaults, an error or null waits 5000 ms and a pending state waits
					// 2000 ms. Cancellation makes the delay throw, the catch below absorbs it, and
					// the loop condition then exits.
					await Task.Delay(string.IsNullOrEmpty(response) || response == ERROR_STATE
							? _options.RepeatRequestIntervalMs
							: _options.IntervalMs,
						token);
				}
				catch (Exception ex)
				{
					// Exceptions are logged and the loop continues with no delay; only
					// cancellation or the checks above end it.
					_logger.Error($"Error during {systemType} registration: {ex}");
				}
			}

			return false;
		}
		/// <summary>
		/// Returns the state from the cloud API, null when the response or its state is missing,
		/// and the error state when the call throws, so a network failure counts as a retry.
		/// </summary>
		private string SendActivateRequest(Guid? correlationId, string url, Guid configurationId)
		{
			_logger.Info($"Sending activate request for configurationId: {configurationId}. CorrelationId: {correlationId?.ToString() ?? "<NULL>"}");
			var request = new ActivateSystemRequest
			{
				ConfigurationId = configurationId
			};
			var customHeaders = new Dictionary<string, string>();
			string state = null;

			try
			{
				// The timeout from the options applies to each single call, and the custom header
				// dictionary is passed empty.
				var settings = new CallSettings(correlationId, _options.RequestTimeout, customHeaders);
				var response = _cloudClient.CallWeb<ActivateSystemRequest, ActivateSystemResponse>(url, request, settings);

				state = response?.State;
				return state;
			}
			catch (Exception ex)
			{
				_logger.Error($"Error while sending activate request ('{correlationId?.ToString() ?? "<NULL>"}') for configurationId: {configurationId} ex {ex}");
				return ERROR_STATE;
			}
		}


		private bool IsPaymentExists(string paymentName)
		{
			return _operationsProvider.PaymentTypeExists(paymentName);
		}

		private bool IsDiscountExists(string discountName)
		{
			return _operationsProvider.DiscountTypeExists(discountName);
		}

		private bool NeedsDiscountRegistration() => _options.DiscountConfigurationId != Guid.Empty;

		#endregion

		/// <summary>
		/// Afterwards both public methods throw ObjectDisposedException, and a running loop stops
		/// at its next condition check or delay.
		/// </summary>
		public void Dispose()
		{
			_disposed = true;

			_cts?.Cancel();
			_cts?.Dispose();
			_cts = null;
		}
	}
}
