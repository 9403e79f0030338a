namespace galveRio.Common.Contracts {
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// Ошибка транспорта облака; <see cref="CanRetry"/> говорит, можно ли повторить вызов позже.
	/// </summary>
	[DataContract]
	public class TransportException : Exception {
		public TransportException(string message, bool canRetry) : base(message) {
			CanRetry = canRetry;
		}

		[DataMember]
		public bool CanRetry { get; private set; }
	}
}
