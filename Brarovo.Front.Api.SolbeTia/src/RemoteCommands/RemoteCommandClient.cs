/*
 * HTTP client for the command endpoints. It polls for the list of pending commands for this
 * terminal and posts each command's result to a URL built from the command id. The server address,
 * identifiers, serializer settings and HTTP calls come from the PaymentServiceClient base, which
 * is set up here to omit null JSON fields.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.Plugins.Common.Http;
using System;
using System.Collections.Generic;
using System.Net;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands
{
    public class RemoteCommandClient : PaymentServiceClient
    {
        private readonly string relativeGetCommandPath = "api/command/plugin";
        private readonly string relativeCommandResultPath = "api/command/plugin/result/";		
        private readonly string getCommandsQuery;
		
        public RemoteCommandClient(IPaymentServiceAddressProvider serviceAddressProvider) :
            base(serviceAddressProvider, "Command", true, 
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.None
                })
        {
            // The query string is built once, from identifiers held by the base client. Every poll
            // therefore sends the same organization, terminal and CRM parameters.
            getCommandsQuery = QueryBuilder.BuildQuery(new Dictionary<string, string>()
                {
                    { "organization_id", organizationId },
                    { "terminal_id", terminalId },
                    { "crm_id", crmId }
                });
        }		
		
        public RemoteCommandsResponse GetCommands()
        {
            var command = Get<RemoteCommandsResponse>(UrlHelper.CombineUrl(serverAddress, relativeGetCommandPath), out HttpStatusCode status, getCommandsQuery);
            // A null result becomes an empty response whose Commands list is null. The manager's
            // null-safe count check treats that as having nothing to run.
            return command ?? new RemoteCommandsResponse();
        }		
		
        public void SendCommandResult(Guid id, AddRemoteCommandResultRequest request)
        {
            // The command id becomes the last path segment, for example
            // api/command/plugin/result/{id}.
            Post(UrlHelper.CombineUrl(serverAddress, relativeCommandResultPath + id.ToString()), request);
        }
    }
}
