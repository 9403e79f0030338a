/*
 * Immutable request holding a terminal's external id, name and plugin version, all set once by the
 * constructor.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
  public class GetTerminalSettingsRequest2
  {
    public Guid TerminalExternalId { get; }

    public string TerminalName { get; }
    
    public string PluginVersion { get; }

    public GetTerminalSettingsRequest2(Guid terminalExternalId, string terminalName, string pluginVersion)
    {
      TerminalExternalId = terminalExternalId;
      // A null name throws ArgumentNullException, while a null plugin version is stored as given.
      TerminalName       = terminalName ?? throw new ArgumentNullException(nameof(terminalName));
      PluginVersion      = pluginVersion;
    }
  }
}
