/*
 * Bundles a correlation id and timeout for one call, supplying a fresh Guid or the shared default
 * when a value is omitted.
 */
namespace Brarovo.Front.Api.galveRio.Contracts {
	using System;
	
	[Serializable]
	public class CallSettings {
		public CallSettings(Guid? correlationId = null, TimeSpan? timeout = null) {
			CorrelationId = correlationId ?? Guid.NewGuid();
			Timeout = timeout ?? DefaultTimeout;
		}

		public Guid CorrelationId { get; }

		public TimeSpan Timeout { get; }

		/// <summary>
		/// This field is read only in the constructor, so changing it affects only settings created
		/// afterwards.
		/// </summary>
		public static TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
	}
}
