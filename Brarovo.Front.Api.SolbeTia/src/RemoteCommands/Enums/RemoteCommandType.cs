/*
 * Internal enum whose only member is GetLog, with the value 0.
 */
namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums
{
    internal enum RemoteCommandType
    {
        GetLog = 0
    }
}
