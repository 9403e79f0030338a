using System;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using galveRio.Utils;

namespace Brarovo.Front.Api.CloudApi.Client
{
	public partial class CloudApiClient
	{
		/// <summary>
		/// Клиент облака поверх журнала и внешних операций хоста плагина
		/// </summary>
		public CloudApiClient()
			: this(
				new CloudApiClientLogAdapter(PluginContext.Log.Info, PluginContext.Log.Warn, PluginContext.Log.Error, PluginContext.Log.Error),
				new CloudApiExternalOperationsAdapter())
		{
		}

		private Response CallCloud<TRequest>(
			string route,
			TRequest request,
			CallSettings callSettings,
			bool returnStream)
			where TRequest : class
		{
			var body = request?.ToJson();
			log.Info($"{LogPrefix()} => Route: {route}. {LogBody(body)}");
			try
			{
				var response = CallCloudConnector(new Request(callSettings ?? new CallSettings(), route, body, returnStream));
				log.Info($"{LogPrefix()} <= Route: {route}. {LogBody(response.Body)}");
				return response;
			}
			catch (Exception ex)
			{
				log.Error($"{LogPrefix()} <= Route: {route}. {ex.Message}", ex);
				throw;
			}
		}
	}
}
