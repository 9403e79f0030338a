using System;

namespace Brarovo.Front.Api.CloudApi.Client
{
	/// <summary>
	/// Журнал клиента облака
	/// </summary>
	public interface ICloudApiClientLog
	{
		void Info(string message);

		void Warn(string message);

		void Error(string message);

		void Error(string message, Exception exception);
	}
}
