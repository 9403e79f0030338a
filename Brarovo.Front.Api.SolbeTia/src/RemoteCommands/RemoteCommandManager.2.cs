/*
 * Fetches pending remote commands through the client on a periodic worker, builds a command object
 * for each, runs it and sends the outcome back to the service. Commands run oldest first. An
 * unknown type, a refusal from CanBeExecute or any exception is reported as Failed. A command that
 * answers Delayed gets that interim result sent and is kept in a locked list. A second worker,
 * started while that list is non-empty, finishes and disposes the commands whose Result now reads
 * Success or Failed. Dispose stops both workers and disposes the commands still held.
 */
using Brarovo.Front.Api.SolbeTia.Helpers;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using Brarovo.Front.Api.SolbeTia.Setting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands
{
    /// <summary>
    /// Класс менджера удаленных команд
    /// </summary>
    public class RemoteCommandManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(RemoteCommandManager));

        private const int CHECK_DELAYED_COMMANDS_INTERVAL = 30000;
        private const int GET_COMMANDS_INTERVAL = 60000;

        private readonly RemoteCommandClient client;
        private readonly PeriodicWorker getCommandsWorker;
        /// <summary>
        /// Not readonly because it is swapped with Interlocked; null whenever no delayed-check
        /// worker is installed.
        /// </summary>
        private PeriodicWorker checkDelayedCommandsWorker;

        private readonly object delayedCommandsSync = new object();
        /// <summary>
        /// Holds delayed commands undisposed until they finish; every access from ProcessCommand,
        /// the delayed-check worker and Dispose goes through delayedCommandsSync.
        /// </summary>
        private readonly List<BaseRemoteCommand> delayedCommands = new List<BaseRemoteCommand>();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="serviceAddressProvider"></param>
        public RemoteCommandManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new RemoteCommandClient(serviceAddressProvider);
            getCommandsWorker = new PeriodicWorker(CommandBackgroundProcess, GET_COMMANDS_INTERVAL, false, true);
        }

        /// <summary>
        /// Обработка команд в цикле
        /// </summary>
        private void CommandBackgroundProcess()
        {
            var result = client.GetCommands();
            // A null response, a null list or an empty list all skip processing.
            if (result?.Commands?.Count > 0)
            {
                // Sorting by creation time runs an older command before a newer one from the same
                // batch.
                foreach (var commandResponse in result.Commands.OrderBy(c => c.CreatedUtcDateTime))
                {
                    ProcessCommand(commandResponse);
                }
            }
        }

        /// <summary>
        /// Обработка одной команды
        /// </summary>
        /// <param name="commandResponse">Информация о команде</param>
        private void ProcessCommand(RemoteCommandResponse commandResponse)
        {
            _logger.Info($"Command '{commandResponse.CommandId}' with type '{commandResponse.Type}'");

            try
            {
                var command = RemoteCommandCreator.CreateCommand(commandResponse);
                if (command == null)
                {
                    throw new NotSupportedException("Command type not supported");
                }

                // A refused command is reported Failed with its description and disposed without
                // executing, so it never reaches the delayed list.
                if (!command.CanBeExecute(out string notExecuteDescription))
                {
                    _logger.Info($"Command '{commandResponse.CommandId}' with type {commandResponse.Type} can not be execute ({notExecuteDescription})");
                    SendCommandResult(command.Id, new RemoteCommandExecuteResult(RemoteCommandResult.Failed, notExecuteDescription));
                    command.Dispose();
                    return;
                }

                command.ExecuteAndSetResult();

                // A null Result is thrown as an exception, so the catch below reports it as
                // Failed.
                if (command.Result == null)
                {
                    throw new ArgumentNullException("Command result is null");
                }

                // Success and Failed finish at once. Delayed sends the interim result and keeps
                // the command undisposed for later checks. Any other value is thrown and reported
                // Failed by the catch.
                switch (command.Result.Result)
                {
                    case RemoteCommandResult.Success:
                    case RemoteCommandResult.Failed:
                        FinishCommand(command);
                        break;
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
                _logger.Error($"Error on process command '{commandResponse.CommandId}' with type {commandResponse.Type}", ex);
                // Uses the response's id because the command object may not exist yet. An empty
                // description replaces a null message.
                SendCommandResult(commandResponse.CommandId, new RemoteCommandExecuteResult(RemoteCommandResult.Failed, ex.Message ?? ""));
            }
        }

        /// <summary>
        /// Завершить команду (освободить ресурсы и отправить результат на сервер)
        /// </summary>
        /// <param name="command">Команда</param>
        /// <exception cref="ArgumentNullException"></exception>
        private void FinishCommand(BaseRemoteCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // The result is sent before Dispose, so the command's state is still intact when it is
            // reported.
            SendCommandResult(command.Id, command.Result);
            command.Dispose();
        }

        /// <summary>
        /// Отправить результат выполнения команды
        /// </summary>
        /// <param name="id">Идентификатор команды</param>
        /// <param name="result">Результат выполнения команды</param>
        /// <exception cref="ArgumentNullException"></exception>
        private void SendCommandResult(Guid id, RemoteCommandExecuteResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            // Converts the execute result into the request model, which copies only Result and
            // Description.
            client.SendCommandResult(id, new AddRemoteCommandResultRequest(result));
        }

        /// <summary>
        /// Добавить задержанную команду
        /// </summary>
        /// <param name="command">Команда</param>
        private void AddDelayedCommand(BaseRemoteCommand command)
        {
            lock (delayedCommandsSync)
            {
                // A command whose Id is already held is only logged. It is not added, and the
                // worker is not restarted.
                if (delayedCommands.Any(c => c.Id == command.Id))
                {
                    _logger.Info($"Command with Id '{command.Id}' already delayed");
                    return;
                }

                delayedCommands.Add(command);
            }

            RestartDelayedCommandWorker();
        }

        /// <summary>
        /// Пуск воркера проверки отложенных команд
        /// </summary>
        private void RestartDelayedCommandWorker()
        {
            // A fresh worker is built on every call, but CompareExchange installs it only when the
            // field is null. When a worker is already installed, the new one is disposed, so the
            // field holds at most one.
            var worker = new PeriodicWorker(
                    CheckDelayedCommands,
                    CHECK_DELAYED_COMMANDS_INTERVAL,
                    true,
                    true);
            if (Interlocked.CompareExchange(ref checkDelayedCommandsWorker, worker, null) != null)
            {
                worker.Dispose();
            }
        }

        /// <summary>
        /// Останов воркера проверки отложенных команд
        /// </summary>
        private void StopDelayedCommandWorker()
        {
            // Clears the field and disposes the worker it held; when the field is already null,
            // nothing is disposed.
            Interlocked.Exchange(ref checkDelayedCommandsWorker, null)?.Dispose();
        }

        /// <summary>
        /// Проверить и завершить задержанные команды
        /// </summary>
        private void CheckDelayedCommands()
        {
            var finished = false;
            var removedCommands = new List<BaseRemoteCommand>();
            lock (delayedCommandsSync)
            {
                // Only commands with a final result are picked; a null Result or Delayed stays in
                // the list.
                removedCommands = delayedCommands.Where(c => c.Result?.Result == RemoteCommandResult.Success || c.Result?.Result == RemoteCommandResult.Failed)
                                                    .ToList();

                foreach (var command in removedCommands)
                {
                    // finished becomes true once at least one command was actually removed.
                    finished |= delayedCommands.Remove(command);
                }

                if (finished)
                {
                    _logger.Info($"Delayed command with Ids {string.Join(", ", removedCommands.Select(s => s.Id))} was removed");
                    if (delayedCommands.Count == 0)
                    {
                        // With the list empty the worker is dropped; the next AddDelayedCommand
                        // installs a new one.
                        StopDelayedCommandWorker();
                    }
                }
            }

            // Results are sent outside the lock, so network calls do not block AddDelayedCommand
            // or Dispose.
            if (removedCommands.Count > 0)
            {
                foreach (var command in removedCommands)
                {
                    FinishCommand(command);
                }
            }
        }

        /// <summary>
        /// Освободить ресурсы
        /// </summary>
        public void Dispose()
        {
            client?.Dispose();
            getCommandsWorker?.Dispose();
            StopDelayedCommandWorker();

            // Commands still delayed at shutdown are disposed without sending any result.
            lock (delayedCommandsSync)
            {
                foreach (var command in delayedCommands)
                {
                    command.Dispose();
                }
            }
        }
    }
}
