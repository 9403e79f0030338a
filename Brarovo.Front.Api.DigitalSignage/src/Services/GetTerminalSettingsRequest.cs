/*
 * Identifies a terminal when asking for its settings; only the name is required, the plugin
 * version may be null and the external id is taken as given, even Guid.Empty.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
	public class GetTerminalSettingsRequest
	{
		public Guid TerminalExternalId { get; }

		public string TerminalName { get; }

		public string PluginVersion { get; }

		public GetTerminalSettingsRequest(
			Guid terminalExternalId,
			string terminalName,
			string pluginVersion)
		{
			TerminalExternalId = terminalExternalId;
			TerminalName = terminalName ?? throw new ArgumentNullException(nameof(terminalName));
			PluginVersion = pluginVersion;
		}
	}
}
