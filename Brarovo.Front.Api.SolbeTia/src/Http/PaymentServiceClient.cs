using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.Plugins.Common.Http;
using System;
using System.Net.Http;

namespace Brarovo.Front.Api.SolbeTia.Http
{
	public abstract class PaymentServiceClient : BaseHttpClient
	{
        protected static string organizationId;
        protected static string terminalId;
        protected static string crmId;
        protected static string token;
        protected readonly IPaymentServiceAddressProvider serviceAddressProvider;
        protected string serverAddress
        {
            get => this.serviceAddressProvider.Server;
        }

        static PaymentServiceClient()
		{
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            token = PaymentServiceTokenGenerator.GenerateToken(organizationId, terminalId, crmId);
        }

        public PaymentServiceClient(
            IPaymentServiceAddressProvider serviceAddressProvider,
            string name,
            bool debugLog = false,
            JsonSerializerSettings serializerSettings = null,
            TimeSpan? timeout = null
        ) : base(name, serviceAddressProvider.Server, debugLog, serializerSettings, timeout)
        {
            this.skipBaseUrl = true;
            this.serviceAddressProvider = serviceAddressProvider;
        }

        protected override void AddDefaultHeadersToRequest(HttpRequestMessage request)
        {
            request.Headers.Add("Authorization", $"Bearer {token}");
        }
    }
}
