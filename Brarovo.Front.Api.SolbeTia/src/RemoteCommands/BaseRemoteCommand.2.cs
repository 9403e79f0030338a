using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using System;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands
{
    /// <summary>
    /// Класс базовый базового удаленной команды
    /// </summary>
    public abstract class BaseRemoteCommand : IDisposable
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="response">Параметры команды</param>
        protected BaseRemoteCommand(RemoteCommandResponse response)
        {
            Command = response;
        }

        /// <summary>
        /// Параметры команды, контроллер -> плагин (от api услуги)
        /// </summary>
        public RemoteCommandResponse Command { get; private set; }

        /// <summary>
        /// Идентификатор команды
        /// </summary>
        public Guid Id
        {
            get
            {
                return Command.CommandId;
            }
        }

        /// <summary>
        /// Результат выполнения команды плагином, плагин -> контроллер
        /// </summary>
        public RemoteCommandExecuteResult Result { get; private set; }

        /// <summary>
        /// Выполнить команду и проставить результат
        /// </summary>
        /// <returns>Результат выполнения команды</returns>
        public RemoteCommandExecuteResult ExecuteAndSetResult()
        {
            var result = Execute();
            Result = result;
            return result;
        }

        /// <summary>
        /// Выполнить команду
        /// </summary>
        /// <returns>Результат выполнения команды</returns>
        protected abstract RemoteCommandExecuteResult Execute();

        /// <summary>
        /// Может ли команда быть выполнена
        /// </summary>
        /// <param name="description">Описание причины по которой команда не может быть выполнена (при result == false)</param>
        /// <returns></returns>
        public virtual bool CanBeExecute(out string description)
        {
            description = null;
            return true;
        }

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
