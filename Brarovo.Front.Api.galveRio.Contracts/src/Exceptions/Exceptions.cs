/*
 * Defines two transport exceptions, one for an uninitialized connection and one for a disabled
 * exchange; they differ only in the boolean passed to the TransportException base.
 */
namespace Brarovo.Front.Api.galveRio.Contracts.Exceptions {

	using System.Runtime.Serialization;
	using global::galveRio.Common.Contracts;

	[DataContract]
	public class ConnectionNotInitializedException : TransportException {
		public ConnectionNotInitializedException(string message) : base(message, true) {
		}
	}

	[DataContract]
	public class ExchangeDisabledException : TransportException {
		public ExchangeDisabledException(string message) : base(message, false) {
		}
	}
}
