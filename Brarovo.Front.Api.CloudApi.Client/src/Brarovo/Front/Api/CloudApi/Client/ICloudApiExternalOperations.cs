using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.CloudApi.Client
{
	/// <summary>
	/// Внешние операции хоста, через которые клиент вызывает облако и принимает его вызовы
	/// </summary>
	public interface ICloudApiExternalOperations
	{
		TResponse CallExternalOperation<TRequest, TResponse>(
			int pluginModuleId,
			string serviceName,
			string operationName,
			TRequest request,
			SerializationBinder binder = null);

		IDisposable RegisterExternalOperation<TRequest, TResponse>(
			string serviceName,
			string operationName,
			Func<TRequest, TResponse> handler);
	}
}
