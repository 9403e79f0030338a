/*
 * Sends cloud API calls through an external operation and turns each reply into a typed result, a
 * stream or a thrown exception. The CallWeb overloads prefix the route with "BraratroWeb" and
 * forward to Call or CallAndGetStream, which both go through CallCloud; Call then reads the reply
 * body with the supplied parser or as JSON. CallCloudConnector invokes the
 * "CloudApiOut"/"CloudApiCall" operation with the licence module constant first and module 0
 * second, and throws any exception the reply carries. The log and operations dependencies are set
 * once in the constructor and shared by every call.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.Exceptions;
using galveRio.Utils;

namespace Brarovo.Front.Api.CloudApi.Client
{
	public partial class CloudApiClient
	{
		private const int CloudApiConnectorLicense = 21_03_58_01;
		/// <summary>
		/// Upper bound, in characters, on the body text that TrimBody puts into log lines.
		/// </summary>
		private const int MaxBodyLength = 500;

		private readonly ICloudApiClientLog log;
		private readonly ICloudApiExternalOperations operations;

		public CloudApiClient(
			ICloudApiClientLog log,
			ICloudApiExternalOperations operations)
		{
			this.log = log ?? throw new ArgumentNullException(nameof(log));
			this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
		}

		/// <summary>
		/// Uses object for both type arguments and sends a null request; whatever the call returns
		/// is discarded.
		/// </summary>
		public void CallWeb(
			string apiRoute,
			CallSettings callSettings = null)
			=> DoCallWeb<object, object>(apiRoute, null, callSettings);

		public void CallWeb<TRequest>(
			string apiRoute,
			TRequest request,
			CallSettings callSettings = null)
			where TRequest : class
			=> DoCallWeb<TRequest, object>(apiRoute, request, callSettings);

		public TResponse CallWeb<TRequest, TResponse>(
			string apiRoute,
			TRequest request,
			CallSettings callSettings = null,
			Func<string, TResponse> responseParser = null)
			where TRequest : class
			where TResponse : class
			=> DoCallWeb(apiRoute, request, callSettings, responseParser);

		public Stream CallWebAndGetStream<TRequest>(
			string apiRoute,
			TRequest request,
			CallSettings callSettings = null)
			where TRequest : class
			=> DoCallWebAndGetStream(apiRoute, request, callSettings);

		/// <summary>
		/// Reads Stream rather than Body from the result, because returnStream is true; unlike
		/// CallWebAndGetStream, the route is passed through without the "BraratroWeb" prefix.
		/// </summary>
		public Stream CallAndGetStream<TRequest>(
			string apiRoute,
			TRequest request,
			CallSettings callSettings = null)
			where TRequest : class
			=> CallCloud(apiRoute, request, callSettings, returnStream: true).Stream;

		public TResponse Call<TRequest, TResponse>(
			string route,
			TRequest request = null,
			CallSettings callSettings = null,
			Func<string, TResponse> responseParser = null)
			where TRequest : class
			where TResponse : class
		{
			// returnStream is false here, so the reply is read from Body and Stream is ignored.
			var response = CallCloud(route, request, callSettings, false);
			// A supplied parser takes precedence over JSON deserialization into TResponse.
			return responseParser == null
				? JsonExtensions.FromJson<TResponse>(response.Body)
				: responseParser(response.Body);
		}

		private Response CallCloudConnector(Request request)
		{
			// Returns null instead of throwing when the operation is not registered for this
			// module id, so the caller can fall back to another module; any other failure
			// propagates.
			Response Callback(int licenceModuleId)
			{
				try
				{
					return operations.CallExternalOperation<Request, Response>(licenceModuleId, "CloudApiOut", "CloudApiCall", request, Binder.Instance);
				}
				catch (ExternalOperationCallingException ex) when (ex.Reason == ExternalOperationCallingExceptionReason.OperationNotRegistered)
				{
					// Возможно транспорт не поддреживает гонку или работают старые транспорты без лицензии
					log.Warn($"Unable to call transport plugin by moduleId {licenceModuleId}: {ex.Message}");
					return null;
				}
			}

			if (request == null)
				throw new ArgumentNullException(nameof(request));

			// Module 0 is tried only when the licence-module attempt returns null; if both return
			// null, the exception below is thrown.
			var response = Callback(CloudApiConnectorLicense) ?? Callback(0);
			if (response == null)
				throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationNotRegistered, $"Unable to call CloudConnector with both 0 and {CloudApiConnectorLicense} license modules.");

			// A non-empty ExceptionType marks a failed remote call, so the rebuilt exception is
			// thrown here and an error reply never reaches callers as a result.
			if (!string.IsNullOrEmpty(response.ExceptionType))
				throw DeserializeException(response);

			return response;
		}

		/// <summary>
		/// HTTP status failures come from Response.GetHttpException. Otherwise ExceptionType is
		/// resolved with Type.GetType and Body is deserialized into that type as JSON. An unknown
		/// name, a type that is not an Exception, or a body that does not yield an Exception leads
		/// to InvalidOperationException with the raw name and body.
		/// </summary>
		private static Exception DeserializeException(Response response)
		{
			if (response == null)
				throw new ArgumentNullException(nameof(response));

			if (response.ExceptionType == null)
				throw new ArgumentNullException(nameof(response.ExceptionType));

			var httpException = response.GetHttpException();
			if (httpException != null)
				return httpException;

			var exceptionType = Type.GetType(response.ExceptionType);
			object exceptionInstance;
			if (exceptionType == null
				|| !typeof(Exception).IsAssignableFrom(exceptionType)
				|| !((exceptionInstance = response.Body.FromJson(exceptionType)) is Exception exception))
			{
				throw new InvalidOperationException($"Invalid target exception type name: [ExceptionType: \"{response.ExceptionType}\", ExceptionBody: \"{response.Body}\"]");
			}
			return exception;
		}

		private TResponse DoCallWeb<TRequest, TResponse>(
			string route,
			TRequest request = null,
			CallSettings callSettings = null,
			Func<string, TResponse> responseParser = null)
			where TRequest : class
			where TResponse : class
			=> Call(CombineRoute(route), request, callSettings, responseParser);

		private Stream DoCallWebAndGetStream<TRequest>(
			string route,
			TRequest request = null,
			CallSettings callSettings = null)
			where TRequest : class
			=> CallAndGetStream(CombineRoute(route), request, callSettings);

		/// <summary>
		/// Adds a slash only when apiRoute lacks a leading one, so "orders" and "/orders" both
		/// become "BraratroWeb/orders"; a null apiRoute throws from StartsWith.
		/// </summary>
		private static string CombineRoute(string apiRoute)
		{
			var separator = apiRoute.StartsWith("/") ? "" : "/";
			return "BraratroWeb" + separator + apiRoute;
		}

		private static string LogPrefix()
		{
			return "CloudApiClient CloudApiOut.CloudApiCall:";
		}

		/// <summary>
		/// Reports the UTF-8 byte count of the whole body but shows at most MaxBodyLength
		/// characters of it; a null or whitespace-only body prints as "&lt;empty&gt;".
		/// </summary>
		private static string LogBody(string body)
		{
			return string.IsNullOrWhiteSpace(body)
				? "Body: <empty>"
				: $"Body ({Encoding.UTF8.GetBytes(body).Length} bytes): {TrimBody(body)}";
		}

		private static string TrimBody(string body)
		{
			return body.Substring(0, Math.Min(body.Length, MaxBodyLength));
		}
	}
}
