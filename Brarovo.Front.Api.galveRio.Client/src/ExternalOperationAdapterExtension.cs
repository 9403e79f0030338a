using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Brarovo.Front.Api.RemotingHelpers;

namespace Brarovo.Front.Api.galveRio.Client
{
	/// <summary>
    /// Адаптер для регистрации внешних операций <see cref="IOperationService"/> через <see cref="BinaryFormatter"/>.
    /// </summary>
    internal static class ExternalOperationAdapterExtension
    {
	    /// <inheritdoc cref="ExternalOperationAdapterExtension"/>
	    public static IDisposable RegisterExternalOperation<TRequest, TResponse>(this IOperationService operationSvc, string serviceName, string operationName, Func<(TRequest request, string callerId, int callerChainIndex, Guid callChainId), TResponse> callback, SerializationBinder? binder = null, ISurrogateSelector? surrogateSelector = null)
        {
            var callbackWrapper = new RemotableFunc<byte[], byte[]>(rawRequest =>
            {
                var binaryFormatter = new BinaryFormatter(surrogateSelector, new StreamingContext(StreamingContextStates.CrossProcess))
                {
                    Binder = binder
                };

                TRequest data = default;
                if (rawRequest.Length > 0)
                {
                    using var stream = new MemoryStream(rawRequest);

                    data = (TRequest)binaryFormatter.Deserialize(stream);
                }

                var response = callback(new(data, null!, default, default));

                if (response == null)
                    return Array.Empty<byte>();

                using var resultStream = new MemoryStream();
                binaryFormatter.Serialize(resultStream, response);

                return resultStream.ToArray();
            });

            var svcRegister = operationSvc.RegisterExternalOperation(serviceName, operationName, callbackWrapper);
            return new DisposableSubscription(svcRegister, callbackWrapper);
        }

        /// <summary>
        /// Вспомогательный класс, осуществляющий удаление подписки и освобождение ресурсов.
        /// </summary>
        private sealed class DisposableSubscription : IDisposable
        {
            private readonly DisconnectableMarshalByRefObject callbackWrapper;
            private readonly IDisposable subscription;

            public DisposableSubscription(IDisposable subscription, DisconnectableMarshalByRefObject callbackWrapper)
            {
                this.subscription = subscription ?? throw new ArgumentNullException(nameof(subscription));
                this.callbackWrapper = callbackWrapper ?? throw new ArgumentNullException(nameof(callbackWrapper));
            }

            public void Dispose()
            {
                subscription.Dispose();
                callbackWrapper.Dispose();
            }
        }
    }
}
