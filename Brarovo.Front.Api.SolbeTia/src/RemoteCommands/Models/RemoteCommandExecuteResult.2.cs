namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Models
{
    /// <summary>
    /// класса результата выполнения команды плагином
    /// </summary>
    public class RemoteCommandExecuteResult
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="result">Успешность выполнения</param>
        /// <param name="description">Описание результата выполнения</param>
        public RemoteCommandExecuteResult(Enums.RemoteCommandResult result, string description)
        {
            Result = result;
            Description = description;
        }

        /// <summary>
        /// Создать положительный результат
        /// </summary>
        /// <param name="description">Описание результата выполнения</param>
        /// <returns></returns>
        public static RemoteCommandExecuteResult Success(string description = null)
        {
            return new RemoteCommandExecuteResult(Enums.RemoteCommandResult.Success, description);
        }

        /// <summary>
        /// Создать отрицательный результат
        /// </summary>
        /// <param name="description">Описание результата выполнения</param>
        /// <returns></returns>
        public static RemoteCommandExecuteResult Failed(string description)
        {
            return new RemoteCommandExecuteResult(Enums.RemoteCommandResult.Failed, description);
        }

        /// <summary>
        /// Результат выполнения
        /// </summary>
        public Enums.RemoteCommandResult Result { get; private set; }

        /// <summary>
        /// Описание результата выполнения
        /// </summary>
        /// <remarks>
        /// При неуспешном <see cref="Result"/> описывает причину отказа выполнения
        /// </remarks>
        public string Description { get; private set; }
    }
}
