using System.IO;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    /// <summary>
    /// Фабрика создания экземпляров для использования хранилища.
    /// </summary>
    public class DataContextFactory
    {
        /// <summary>
        /// Имя файла данных.
        /// </summary>
        public const string FileName = "data.json";

        /// <summary>
        /// Combined with FileName for every created context.
        /// </summary>
        private readonly string fileFolder;

        /// <summary>
        /// Инициализирует новый экземпляр класса DataContextFactory с указанием каталога размещения файла данных.
        /// </summary>
        /// <param name="fileFolder">
        /// Каталог расположения файла данных.
        /// </param>
        public DataContextFactory(string fileFolder)
        {
            this.fileFolder = fileFolder;
        }

        /// <summary>
        /// Метод возвращает класс используемый для работы с хранилищем.
        /// </summary>
        public IDataContext GetDataContext()
        {
            // Each call returns a new context with its own lock, so separate contexts do not
            // serialize access to the same file.
            return new FileDataContext(Path.Combine(fileFolder, FileName));
        }
    }
}
