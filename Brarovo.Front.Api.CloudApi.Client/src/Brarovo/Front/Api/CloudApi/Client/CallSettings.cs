using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.CloudApi.Client
{
	/// <summary>
	/// Настройки вызова облака
	/// </summary>
	[Serializable]
	public class CallSettings
	{
		// 10 sec
		public static TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);


		/// <param name="correlationId">Correlation-Id заголовок запроса. <see cref="CorrelationId"/></param>
		/// <param name="timeout">Таймаут запроса на стороне клиента. <see cref="Timeout"/></param>
		/// <param name="headers">Список заголовков. <see cref="Headers"/></param>
		public CallSettings(Guid? correlationId = null, TimeSpan? timeout = null, IDictionary<string, string> headers = null)
		{
			CorrelationId = correlationId ?? Guid.NewGuid();
			Timeout = timeout ?? DefaultTimeout;
			Headers = headers ?? new Dictionary<string, string>();
		}


		/// <summary>
		/// Заголовок, использующийся для передачи contextId между сервисами.
		/// Позволяет проследить иерархию вызова.
		/// </summary>
		public Guid CorrelationId { get; }

		/// <summary>
		/// Таймаут запроса на стороне клиента
		/// </summary>
		public TimeSpan Timeout { get; }

		/// <summary>
		/// Список заголовков запроса.
		/// </summary>
		public IDictionary<string, string> Headers { get; }
	}
}
