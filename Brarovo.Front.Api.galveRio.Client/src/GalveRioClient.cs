/*
 * Gives typed wrappers over remote operations for employee signatures, SBP payment links and QR
 * codes, refunds, terminal settings, company information and arbitrary BraratroWeb routes. Each
 * wrapper passes a fixed route string, the caller's request and optional call settings to the
 * generic Call method, and most of them turn a null response into an exception. CallCloudConnector
 * sends a Request to the main host terminal through the external-operation mechanism. It tries a
 * dedicated license module id first and module 0 second, then rethrows any exception the remote
 * side reported in the response.
 */
using System;
using galveRio.EmployeesService.Contracts.FrontPlugin;
using galveRio.SbpService.Contracts.FrontPlugin.FromFront;
using galveRio.TransportService.Contracts.FrontPlugin.DigitalSignage;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.galveRio.Contracts;
using galveRio.Utils;
using galveRio.DictionariesService.Contracts.FrontPlugin.CompanyExternalInfo;

namespace Brarovo.Front.Api.galveRio.Client
{
    /// <summary>
    /// Клиент к galveRio.
    /// </summary>
    public partial class GalveRioClient
    {

        /// <summary>
        /// CallCloudConnector tries this license module id first, before falling back to module 0.
        /// </summary>
        private const int BraratroCloudConnectorLicense = 21035801;

        #region Employees Methods

        /// <summary>
        /// Получить список доступных ЭЦП.
        /// </summary>
        /// <param name="callSettings">Настройки вызова.</param>
        public GetEcsListResponse GetEcsList(CallSettings callSettings = null)
        {
            // Sends a null request body, so the route alone selects the operation. A null response
            // becomes an InvalidOperationException, so callers never receive null.
            return Call<object, GetEcsListResponse>("PluginsEmployees/GetEcsList", null, callSettings)
               ?? throw new InvalidOperationException("Response of GetEcsSettings required.");
        }

        #endregion

        #region Sbp Methods
        /// <summary>
        /// Создать ссылку для оплаты на один счет.
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public PaymentLinkPayloadResponse Sbp_CreateOneTimePaymentLink(CreateOneTimePaymentLinkRequest request, CallSettings callSettings = null)
        {
            // Each Sbp_ wrapper in this region follows the same pattern. It uses a fixed
            // "PluginsSbp/..." route and passes the request unchanged. A null response becomes an
            // InvalidOperationException whose message is built from nameof of the method.
            return Call<CreateOneTimePaymentLinkRequest, PaymentLinkPayloadResponse>("PluginsSbp/CreateOneTimePaymentLink", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_CreateOneTimePaymentLink)} required.");
        }

        /// <summary>
        /// Создать ссылку для оплаты с заданным сроком действия.
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public PaymentLinkPayloadResponse Sbp_CreateReusablePaymentLink(CreateReusablePaymentLinkRequest request, CallSettings callSettings = null)
        {
            // Same as the one-time link except for the request type and route; the response type
            // is shared.
            return Call<CreateReusablePaymentLinkRequest, PaymentLinkPayloadResponse>("PluginsSbp/CreateReusablePaymentLink", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_CreateReusablePaymentLink)} required.");
        }

        /// <summary>
        /// Получить данные для динамических QR-кодов по ID QR-кода для платежа.
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public PaymentLinkPayloadResponse Sbp_GetQrcPayload(GetQrcPayloadRequest request, CallSettings callSettings = null)
        {
            // Shares PaymentLinkPayloadResponse with the link-creating methods, so callers read
            // the payload the same way in all three cases.
            return Call<GetQrcPayloadRequest, PaymentLinkPayloadResponse>("PluginsSbp/GetQrcPayload", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_GetQrcPayload)} required.");
        }

        /// <summary>
        /// Получить статус операций с QR-кодом.
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public GetStatusQrcOperationsResponse Sbp_GetStatusQrcOperations(GetStatusQrcOperationsRequest request, CallSettings callSettings = null)
        {
            // The route selects the status operation, and the request type carries whatever
            // identifies the QR code.
            return Call<GetStatusQrcOperationsRequest, GetStatusQrcOperationsResponse>("PluginsSbp/GetStatusQrcOperations", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_GetStatusQrcOperations)} required.");
        }

        /// <summary>
        /// Сформировать ID QR-кода для оплаты с заранее заданной суммой платежа.
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public CreateQrcIdReservationResponse Sbp_CreateQrcIdReservation(CreateQrcIdReservationRequest request, CallSettings callSettings = null)
        {
            // Unlike the link methods above, this one returns its own reservation response type.
            return Call<CreateQrcIdReservationRequest, CreateQrcIdReservationResponse>("PluginsSbp/CreateQrcIdReservation", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_CreateQrcIdReservation)} required.");
        }

        /// <summary>
        /// Создать кассовый QR.
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public PaymentLinkPayloadResponse Sbp_СreateCashRegisterQr(CreateCashRegisterQrRequest request, CallSettings callSettings = null)
        {
            // The route string has to match the remote operation name character for character,
            // because it is sent as is.
            return Call<CreateCashRegisterQrRequest, PaymentLinkPayloadResponse>("PluginsSbp/СreateCashRegisterQr", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_СreateCashRegisterQr)} required.");
        }


        /// <summary>
        ///  Активация кассового QR
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public ActivateCashRegisterQrResponse Sbp_ActivateCashRegisterQr(ActivateCashRegisterQrRequest request, CallSettings callSettings = null)
        {
            // Activation, deactivation and the status query below each have their own request and
            // response types, but all three share the same null check.
            return Call<ActivateCashRegisterQrRequest, ActivateCashRegisterQrResponse>("PluginsSbp/ActivateCashRegisterQr", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_ActivateCashRegisterQr)} required.");
        }

        /// <summary>
        /// Деактивация кассового QR
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public DeactivateCashRegisterQrResponse Sbp_DeactivateCashRegisterQr(DeactivateCashRegisterQrRequest request, CallSettings callSettings = null)
        {
            return Call<DeactivateCashRegisterQrRequest, DeactivateCashRegisterQrResponse>("PluginsSbp/DeactivateCashRegisterQr", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_DeactivateCashRegisterQr)} required.");
        }

        /// <summary>
        /// Запрос статуса активности кассового QR
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public GetCashRegQrStatusResponse Sbp_GetCashRegQrStatus(GetCashRegQrStatusRequest request, CallSettings callSettings = null)
        {
            return Call<GetCashRegQrStatusRequest, GetCashRegQrStatusResponse>("PluginsSbp/GetCashRegQrStatus", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_GetCashRegQrStatus)} required.");
        }

        /// <summary>
        /// Получить статус операции по кассовому QR
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public GetStatusCashRegQrOperationResponse Sbp_GetStatusCashRegQrOperation(GetStatusCashRegQrOperationRequest request, CallSettings callSettings = null)
        {
            return Call<GetStatusCashRegQrOperationRequest, GetStatusCashRegQrOperationResponse>("PluginsSbp/GetStatusCashRegQrOperation", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_GetStatusCashRegQrOperation)} required.");
        }
        #endregion

        #region Refunds Methods

        /// <summary>
        /// Сформировать запрос на возврат
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public CreatedRefundResponse Sbp_CreateRefundRequest(CreateRefundRequest request, CallSettings callSettings = null)
        {
            // Refund operations use the same PluginsSbp route prefix as the payment operations
            // above and follow the same rule of turning a null response into an exception.
            return Call<CreateRefundRequest, CreatedRefundResponse>("PluginsSbp/CreateRefundRequest", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_CreateRefundRequest)} required.");
        }

        /// <summary>
        /// Получить идентификатор запроса на возврат по идентификатору оплаты
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public GetRefundIdResponse Sbp_GetRefundIdRequest(GetRefundIdRequest request, CallSettings callSettings = null)
        {
            // The lookup goes from a payment identifier to a refund request identifier, and that
            // result is the input a caller needs for later refund status queries.
            return Call<GetRefundIdRequest, GetRefundIdResponse>("PluginsSbp/GetRefundIdRequest", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_GetRefundIdRequest)} required.");
        }

        /// <summary>
        /// Получить статус операции на возврат
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public GetRefundStatusResponse Sbp_GetRefundStatus(GetRefundStatusRequest request, CallSettings callSettings = null)
        {
            // The same null-to-exception rule applies here, so a missing status never reaches the
            // caller as null.
            return Call<GetRefundStatusRequest, GetRefundStatusResponse>("PluginsSbp/GetRefundStatus", request, callSettings)
               ?? throw new InvalidOperationException($"Response of {nameof(Sbp_GetRefundStatus)} required.");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Получить настройки терминала.
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public GetTerminalSettingsResponse GetTerminalSettings(GetTerminalSettingsRequest request, CallSettings callSettings = null)
        {
            // Uses the DigitalSignage route prefix, unlike the Plugins-prefixed routes above.
            return Call<GetTerminalSettingsRequest, GetTerminalSettingsResponse>("DigitalSignage/GetTerminalSettings", request, callSettings)
                   ?? throw new InvalidOperationException($"Response of {nameof(GetTerminalSettings)} required.");
        }

        /// <summary>
        /// Получить информацию о компании
        /// </summary>
        /// <param name="request">Данные запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public GetCompanyExternalInfoResponse GetCompanyExternalInfo(GetCompanyExternalInfoRequest request, CallSettings callSettings = null)
        {
            // Uses the PluginsDictionaries route prefix. The null check has the same effect as in
            // the other wrappers.
            return Call<GetCompanyExternalInfoRequest, GetCompanyExternalInfoResponse>("PluginsDictionaries/GetCompanyExternalInfo", request, callSettings)
                   ?? throw new InvalidOperationException($"Response of {nameof(GetCompanyExternalInfo)} required.");
        }

        #endregion

        #region BraratroWeb

        /// <summary>
        /// Вызвать BraratroWeb.
        /// </summary>
        /// <param name="apiRoute">Маршрут для вызова. Например 'api/NOMENCLATURE/API/2/menu/productgroups'.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public void CallBraratroWeb(string apiRoute, CallSettings callSettings = null)
        {
            // Sends no request body and discards the result. Unlike the typed wrappers above, a
            // null response is not treated as an error.
            Call<object, object>(CombineRoute(apiRoute), null, callSettings);
        }

        /// <summary>
        /// Вызвать BraratroWeb.
        /// </summary>
        /// <param name="apiRoute">Маршрут для вызова. Например 'api/NOMENCLATURE/API/2/menu/productgroups'.</param>
        /// <param name="request">Объект запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        public void CallBraratroWeb<TRequest>(string apiRoute, TRequest request, CallSettings callSettings = null) where TRequest : class
        {
            // The request is passed through unchanged, and any response is discarded.
            Call<TRequest, object>(CombineRoute(apiRoute), request, callSettings);
        }

        /// <summary>
        /// Вызвать BraratroWeb.
        /// </summary>
        /// <param name="apiRoute">Маршрут для вызова. Например 'api/NOMENCLATURE/API/2/menu/productgroups'.</param>
        /// <param name="request">Объект запроса.</param>
        /// <param name="callSettings">Настройки вызова.</param>
        /// <returns>Объект типа ответа.</returns>
        public TResponse CallBraratroWeb<TRequest, TResponse>(string apiRoute, TRequest request, CallSettings callSettings = null) where TRequest : class where TResponse : class
        {
            // Returns what Call returns with no null check, so TResponse may come back null. For
            // example, apiRoute "api/x" is sent as "BraratroWeb/api/x".
            return Call<TRequest, TResponse>(CombineRoute(apiRoute), request, callSettings);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Performs up to two calls of the external "galveRio" operation "Call" and returns the
        /// first non-null response, unless that response reports a remote exception.
        /// </summary>
        private static Response CallCloudConnector(Request request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The main terminal is resolved once and used as the target of both attempts.
            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;

            // Makes one attempt with the given license module id. Only a PluginNotFound failure is
            // logged and turned into null so the next id can be tried. Every other exception
            // propagates to the caller at once. Binder.Instance is passed so that types in the
            // response are resolved by loading their named assembly.
            Response call(int licenceModuleId)
            {
                try
                {
                    return PluginContext.Operations.CallExternalOperation<Request, Response>(licenceModuleId, "galveRio", "Call", request, mainTerminal, Binder.Instance);
                }
                catch (ExternalOperationCallingException ex) when (ex.Reason == ExternalOperationCallingExceptionReason.PluginNotFound)
                {
                    PluginContext.Log.Warn($"Unable to call transport plugin by moduleId {licenceModuleId}: {ex.Message}");

                    return null;
                }
            }

            // The dedicated module id is tried first and module 0 second. Module 0 is only reached
            // when the first attempt returned null, not when it threw for another reason.
            var response = call(BraratroCloudConnectorLicense);
            if (response == null)
            {
                response = call(0);
            }

            // Reaching this point means both ids failed with PluginNotFound, so the same exception
            // reason is raised with a message naming both ids.
            if (response == null)
            {
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.PluginNotFound, $"Unable to call CloudConnector with both 0 and {BraratroCloudConnectorLicense} license modules.");
            }

            // A non-empty ExceptionType marks a remote failure. The rebuilt exception is thrown in
            // place of returning the response, so callers only ever see successful responses. Null
            // and empty ExceptionType both count as success.
            if (!string.IsNullOrEmpty(response.ExceptionType))
            {
                throw DeserializeException(response);
            }

            return response;
        }

        /// <summary>
        /// Rebuilds the remote exception in two steps. First Type.GetType resolves the type from
        /// the name in ExceptionType. Then Body is deserialized from JSON into that type with
        /// FromJson.
        /// </summary>
        private static Exception DeserializeException(Response response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            if (response.ExceptionType == null) throw new ArgumentNullException(nameof(response.ExceptionType));

            var exceptionType = Type.GetType(response.ExceptionType);
            // Type.GetType returns null when the name cannot be resolved. The pattern match
            // rejects a deserialized result that is null or not an Exception. Either case raises
            // an InvalidOperationException that carries the raw type name and body for diagnosis.
            if (exceptionType == null || !(response.Body.FromJson(exceptionType) is Exception exception))
            {
                throw new InvalidOperationException($"Invalid target exception type name: [ExceptionType: \"{response.ExceptionType}\", ExceptionBody: \"{response.Body}\"]");
            }

            // The exception is returned rather than thrown, so the caller's throw statement
            // decides where it is raised.
            return exception;
        }

        /// <summary>
        /// Builds a BraratroWeb route and inserts a slash only when apiRoute lacks a leading one.
        /// For example, "api/a" and "/api/a" both give "BraratroWeb/api/a", and an empty string
        /// gives "BraratroWeb/".
        /// </summary>
        private static string CombineRoute(string apiRoute)
        {
            // StartsWith is called on apiRoute directly, so a null route throws here before any
            // call is made.
            var separator = apiRoute.StartsWith("/") ? string.Empty : "/";
            return $"BraratroWeb{separator}{apiRoute}";
        }
        #endregion
    }
}
