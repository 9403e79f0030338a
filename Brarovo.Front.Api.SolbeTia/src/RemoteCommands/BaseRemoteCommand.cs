/*
 * Base class for commands sent by the server. It keeps the server response and exposes its
 * CommandId as Id. It stores what Execute returns in Result, where the manager reads it now and,
 * for delayed commands, again on later checks.
 */
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using System;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands
{
    public abstract class BaseRemoteCommand : IDisposable
    {
        protected BaseRemoteCommand(RemoteCommandResponse response)
        {
            Command = response;
        }

        public RemoteCommandResponse Command { get; private set; }

        public Guid Id => Command.CommandId;

        /// <summary>
        /// Результат выполнения команды
        /// </summary>
        public RemoteCommandExecuteResult Result { get; private set; }

        public RemoteCommandExecuteResult ExecuteAndSetResult()
        {
            var result = Execute();
            Result = result;
            return result;
        }

        protected abstract RemoteCommandExecuteResult Execute();

        /// <summary>
        /// The default allows every command. An override that returns false makes the manager
        /// report Failed with the given description, and Execute is never called.
        /// </summary>
        public virtual bool CanBeExecute(out string description)
        {
            description = null;
            return true;
        }

        public virtual void Dispose() { }
    }
}
