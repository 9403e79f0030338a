/*
 * Exposes a typed callback as an external operation of IOperationService by wrapping it in a
 * byte-array remotable function. On each call the wrapper deserializes the raw request with
 * BinaryFormatter, runs the callback and serializes the response with the same formatter. Unless a
 * binder is passed in, deserialization is limited by RequestBinder to the types reachable from
 * TRequest. The returned handle releases the registration and then the wrapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
                // A new formatter is built on every call, so the default RequestBinder also walks
                // the TRequest type graph again on each request.
                var binaryFormatter = new BinaryFormatter(surrogateSelector, new StreamingContext(StreamingContextStates.CrossProcess))
                {
                    Binder = binder ?? new RequestBinder(typeof(TRequest))
                };

                // An empty payload means no request: data stays default (null for reference types)
                // and the callback still runs.
                TRequest data = default;
                if (rawRequest.Length > 0)
                {
                    using var stream = new MemoryStream(rawRequest);

                    data = (TRequest)binaryFormatter.Deserialize(stream);
                }

                // Only the request is filled in; the caller id is null, the chain index is 0 and
                // the chain id is Guid.Empty.
                var response = callback(new(data, null!, default, default));

                // A null response goes back as an empty array, the same convention used for an
                // empty request.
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
        /// Привязка по умолчанию: пропускает только типы, из которых состоит запрос.
        /// </summary>
        private sealed class RequestBinder : SerializationBinder
        {
            private readonly HashSet<Type> types = new HashSet<Type>();

            public RequestBinder(Type requestType) => Add(requestType);

            /// <summary>
            /// Collects the type, its base types, its array element type, its generic arguments and
            /// the declared instance field types of each. Inherited fields are reached through the
            /// BaseType step because of DeclaredOnly. When types.Add returns false, recursion
            /// stops, so a node type whose field refers to itself is added once.
            /// </summary>
            private void Add(Type type)
            {
                if (type == null || !types.Add(type))
                    return;

                Add(type.BaseType);
                Add(type.GetElementType());
                foreach (var argument in type.GetGenericArguments())
                    Add(argument);
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    Add(field.FieldType);
            }

            /// <inheritdoc />
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Matches on full type name and simple assembly name only, so version and key
                // token in the incoming name are ignored; any other type throws and stops
                // deserialization.
                foreach (var type in types)
                    if (type.FullName == typeName && type.Assembly.GetName().Name == new AssemblyName(assemblyName).Name)
                        return type;

                throw new SerializationException($"Type {typeName} is not part of the request");
            }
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
                // The registration is released before the wrapper it refers to is disposed.
                subscription.Dispose();
                callbackWrapper.Dispose();
            }
        }
    }
}
