/*
 * Numbered from 1 (Success 1, Failed 2, Delayed 3), so the default value 0 matches no member.
 */
namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums
{
    public enum RemoteCommandResult
    {
        Success = 1,
        Failed,
        Delayed
    }
}
