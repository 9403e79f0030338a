/*
 * Immutable outcome of one command run: a status plus an optional description. Success and Failed
 * are shorthand factories. A Delayed outcome has to be built with the constructor. The manager
 * reads Result to choose between reporting and disposing now and keeping the command for later
 * checks.
 */
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Models
{
    /// <summary>
    /// Результат выполнения команды
    /// </summary>   
    public class RemoteCommandExecuteResult
    {
        public RemoteCommandExecuteResult(RemoteCommandResult result, string description)
        {
            Result = result;
            Description = description;
        }

        public static RemoteCommandExecuteResult Success(string description = null)
        {
            return new RemoteCommandExecuteResult(RemoteCommandResult.Success, description);
        }

        public static RemoteCommandExecuteResult Failed(string description)
        {
            return new RemoteCommandExecuteResult(RemoteCommandResult.Failed, description);
        }

        public RemoteCommandResult Result { get; private set; }

        public string Description { get; private set; }
    }
}
