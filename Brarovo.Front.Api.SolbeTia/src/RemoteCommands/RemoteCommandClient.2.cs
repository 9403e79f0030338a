/*
 * Talks to the remote-command endpoints through the inherited HTTP helpers, serializing request
 * bodies as compact JSON that omits null properties. The constructor builds the organization,
 * terminal and CRM query string once. GetCommands sends it with a GET to fetch pending commands,
 * and SendCommandResult posts one command's result to a path ending in that command's id.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using Brarovo.Front.Api.SolbeTia.Setting;
using System;
using System.Collections.Generic;
using System.Net;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands
{
    /// <summary>
    /// Класс клиента для работы с удаленными командами
    /// </summary>
    public class RemoteCommandClient : PaymentServiceClient
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="serviceAddressProvider">Провайдер получения адреса на сервер</param>
        public RemoteCommandClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider,
                    "Command",
                    true,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.None,
                    })
        {
            // Built once here, so the ids are read at construction time; later changes to those
            // static values do not reach this client.
            getCommandsQuery = QueryBuilder.BuildQuery(new Dictionary<string, string>
            {
                { "organization_id", PaymentServiceClient.organizationId },
                { "terminal_id", PaymentServiceClient.terminalId },
                { "crm_id", PaymentServiceClient.crmId }
            });
        }

        private readonly string getCommandsQuery;
        private readonly string relativeGetCommandPath = "api/command/plugin";
        /// <summary>
        /// The trailing slash lets the command id be appended directly, giving
        /// "api/command/plugin/result/" followed by the Guid in its default hyphenated 32-digit
        /// form.
        /// </summary>
        private readonly string relativeCommandResultPath = "api/command/plugin/result/";

        /// <summary>
        /// Метод получения команд для услуги оборудования
        /// </summary>
        public RemoteCommandsResponse GetCommands()
        {
            // The status code is received but not used; only the deserialized body matters here.
            var result = Get<RemoteCommandsResponse>(UrlHelper.CombineUrl(serverAddress, relativeGetCommandPath), out HttpStatusCode statusCode, getCommandsQuery);
            // A null body becomes an empty response whose Commands list is still null, so callers
            // must check Commands before iterating.
            return result ?? new RemoteCommandsResponse();
        }

        /// <summary>
        /// Отправить результат выполнения команды услуге оборудования
        /// </summary>
        /// <param name="id">Идентификатор команды</param>
        /// <param name="request"></param>
        public void SendCommandResult(Guid id, AddRemoteCommandResultRequest request)
        {
            Post(UrlHelper.CombineUrl(serverAddress, relativeCommandResultPath + id.ToString()), request);
        }
    }
}
