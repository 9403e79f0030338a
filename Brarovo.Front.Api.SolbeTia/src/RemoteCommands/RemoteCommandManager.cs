/*
 * Polls the server for commands, runs them oldest first, and sends every outcome back. A Success
 * or Failed result is reported and the command disposed at once. A Delayed result is reported as
 * Delayed, and the command is held in a shared list. A second worker, created only while that list
 * has entries, runs the held commands again on each run. It finishes those whose Result has become
 * Success or Failed and stops itself when the list empties. Any failure while processing a command
 * is turned into a Failed report for it.
 */
using Brarovo.Front.Api.SolbeTia.Http;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using Brarovo.Front.Api.SolbeTia.Setting;
using Brarovo.Front.Api.Plugins.Common.Helpers;
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands
{
    public class RemoteCommandManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("RemoteCommandManager");        
        /// <summary>
        /// The two intervals are in milliseconds: 30 seconds between delayed-command checks and 60
        /// seconds between polls.
        /// </summary>
        private const int CHECK_DELAYED_COMMANDS_INTERVAL = 30 * 1000;
        private const int GET_COMMANDS_INTERVAL = 60 * 1000;
		
        private readonly RemoteCommandClient client;
        private readonly PeriodicWorker getCommandsWorker;
        private readonly object delayedCommandsSync = new object();
        /// <summary>
        /// Holds commands that returned Delayed, at most once per Id. It is read and changed only
        /// under delayedCommandsSync, because the poller and the check worker both touch it.
        /// </summary>
        private readonly List<BaseRemoteCommand> delayedCommands = new List<BaseRemoteCommand>();
        /// <summary>
        /// Null while nothing is delayed. It is swapped with Interlocked so that only one worker is
        /// ever installed.
        /// </summary>
        private PeriodicWorker checkDelayedCommandsWorker;
		
        public RemoteCommandManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new RemoteCommandClient(serviceAddressProvider);
            getCommandsWorker = new PeriodicWorker(CommandBackgroundProcess, GET_COMMANDS_INTERVAL, waitIntervalBeforeInvoke: false, runNow: true);
        }

        private void CommandBackgroundProcess()
        {
            var result = client.GetCommands();
            if (result?.Commands?.Count > 0)
            {
                // Oldest commands run first, so commands that depend on each other apply in
                // creation order.
                foreach (var command in result.Commands.OrderBy(c => c.CreatedUtcDateTime))
                {
                    ProcessCommand(command);
                }
            }
        }
		
        /// <summary>
        /// Выполнить пришедшую от сервера команду
        /// </summary>
        /// <param name="commandResponse">Ответ сервера с командой</param>
        private void ProcessCommand(RemoteCommandResponse commandResponse)
        {
            _logger.Info($"Command '{commandResponse.CommandId}' with type '{commandResponse.Type}'");
            try
            {
                BaseRemoteCommand command = RemoteCommandCreator.CreateCommand(commandResponse);
                // A null here means no class matched the type. The exception goes to the catch
                // below, which reports the command as Failed with this message.
                if (command == null)
                {
                    throw new NotSupportedException("Command type not supported");
                }

                string description;
                if (!command.CanBeExecute(out description))
                {
                    _logger.Info($"Command '{commandResponse.CommandId}' with type {commandResponse.Type} can not be execute ({description})");
                    // The refused command is reported as Failed with the reason from CanBeExecute,
                    // and it is never executed.
                    SendCommandResult(command.Id, new RemoteCommandExecuteResult(RemoteCommandResult.Failed, description));
                    command.Dispose();
                    return;
                }

                command.ExecuteAndSetResult();
                if (command.Result == null)
                {
                    throw new ArgumentNullException("Command result is null");
                }

                switch (command.Result.Result)
                {
                    case RemoteCommandResult.Success:
                    case RemoteCommandResult.Failed:
                        FinishCommand(command);
                        break;
                    // The Delayed status is sent at once so the server knows the command was
                    // accepted. The final result is sent later from CheckDelayedCommands.
                    case RemoteCommandResult.Delayed:
                        SendCommandResult(command.Id, command.Result);
                        AddDelayedCommand(command);
                        break;
                    default:
                        throw new NotSupportedException($"Command result '{command.Result.Result}' is not supported");
                }
            }
            catch (Exception ex)
            {
                // Every failure in creating, checking or executing a command ends here. The server
                // still gets a Failed result carrying the exception message.
                _logger.Error($"Error on process command '{commandResponse.CommandId}' with type {commandResponse.Type}", ex);
                SendCommandResult(commandResponse.CommandId,
                    new RemoteCommandExecuteResult(RemoteCommandResult.Failed, ex.Message ?? ""));
            }
        }
		
        private void FinishCommand(BaseRemoteCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // The result is reported before disposal, so the command's resources stay alive until
            // its final status has been sent.
            SendCommandResult(command.Id, command.Result);
            command.Dispose();
        }

        private void SendCommandResult(Guid id, RemoteCommandExecuteResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            client.SendCommandResult(id, new AddRemoteCommandResultRequest(result));
        }
		
        private void AddDelayedCommand(BaseRemoteCommand command)
        {
            lock (delayedCommandsSync)
            {
                // A second Delayed outcome for an Id already held is only logged. This keeps the
                // same command from being finished twice.
                if (delayedCommands.Any(c => c.Id == command.Id))
                {
                    _logger.Info($"Command with Id '{command.Id}' already delayed");
                    return;
                }

                delayedCommands.Add(command);
            }

            RestartDelayedCommandWorker();
        }

        private void RestartDelayedCommandWorker()
        {
            // A new worker is installed only when the field is null, and started only then. If one is
            // already running, it is kept and the one built here is dropped unstarted.
            var worker = new PeriodicWorker(CheckDelayedCommands, CHECK_DELAYED_COMMANDS_INTERVAL, waitIntervalBeforeInvoke: true, runNow: false);
            if (Interlocked.CompareExchange(ref checkDelayedCommandsWorker, worker, null) == null)
                worker.StartPeriodicWork();
        }

        private void StopDelayedCommandWorker()
        {
            // The comparand is the field's own current value, so the field is set to null and the
            // old worker is returned to be disposed.
            var worker = Interlocked.CompareExchange(ref checkDelayedCommandsWorker, null, checkDelayedCommandsWorker);
            worker?.Dispose();
        }
		
        private void CheckDelayedCommands()
        {
            var needToStop = false;
            var processedCommands = new List<BaseRemoteCommand>();
            // Each held command runs again; its new Result decides whether it is done.
            List<BaseRemoteCommand> heldCommands;
            lock (delayedCommandsSync)
                heldCommands = delayedCommands.ToList();
            foreach (var heldCommand in heldCommands)
            {
                try
                {
                    heldCommand.ExecuteAndSetResult();
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error on retry of delayed command '{heldCommand.Id}'", ex);
                }
            }

            lock (delayedCommandsSync)
            {
                // A delayed command is done once its Result, as held by the command itself, has
                // become Success or Failed. Results that are null or still Delayed stay in the
                // list.
                processedCommands = delayedCommands.Where(c => (c.Result?.Result == RemoteCommandResult.Success
                                                                || c.Result?.Result == RemoteCommandResult.Failed))
                                                   .ToList();
                foreach (var processedCommand in processedCommands)
                {
                    // needToStop becomes true if at least one command was actually removed.
                    needToStop |= delayedCommands.Remove(processedCommand);
                }

                if (needToStop)
                {
                    _logger.Info($"Delayed command with Ids {string.Join(", ", processedCommands.Select(s => s.Id))} was removed");
                    if (delayedCommands.Count == 0)
                    {
                        // The worker stops only when the list becomes empty. A new Delayed command
                        // starts a fresh worker through AddDelayedCommand.
                        StopDelayedCommandWorker();
                    }
                }
            }

            // Results are sent outside the lock, so network calls never hold delayedCommandsSync
            // while the poller waits to add a command.
            if (processedCommands.Count > 0)
            {
                foreach (var processedCommand in processedCommands)
                {
                    FinishCommand(processedCommand);
                }
            }
        }

        /// <summary>
        /// The client and both workers are disposed first so no new work starts. Delayed commands
        /// still held are then disposed without their results being sent.
        /// </summary>
        public void Dispose()
        {
            client?.Dispose();
            getCommandsWorker?.Dispose();
            StopDelayedCommandWorker();
            lock (delayedCommandsSync)
            {
                foreach (var delayedCommand in delayedCommands)
                {
                    delayedCommand.Dispose();
                }
            }
        }		
    }
}
