/*
 * Answers existence checks and the terminal id by querying PluginContext.Operations on each call.
 */
using System;
using System.Linq;

namespace Brarovo.Front.Api.DigitalSignage.Services.Payment
{
	/// <summary>
	/// Реализация провайдера операций поверх PluginContext.
	/// </summary>
	public sealed class PluginContextOperationsProvider : IPluginOperationsProvider
	{
		public bool PaymentTypeExists(string name)
		{
			if (string.IsNullOrEmpty(name)) return false;
			// Names match ignoring case; a null or empty name is never found.
			return PluginContext.Operations.GetPaymentTypes().Any(pt =>
				string.Equals(pt.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public bool DiscountTypeExists(string name)
		{
			if (string.IsNullOrEmpty(name)) return false;
			// A discount type counts only if it is also active and not deleted.
			return PluginContext.Operations.GetDiscountTypes().Any(dt =>
				string.Equals(dt.Name, name, StringComparison.OrdinalIgnoreCase) &&
				!dt.Deleted && dt.IsActive);
		}

		public string GetTerminalId()
		{
			var terminal = PluginContext.Operations.GetHostTerminal();
			// Null when the host reports no terminal.
			return terminal?.Id.ToString();
		}
	}
}
