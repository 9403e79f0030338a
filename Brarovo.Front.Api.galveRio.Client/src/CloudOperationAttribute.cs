using System;

namespace Brarovo.Front.Api.galveRio.Client
{
    /// <summary>
    /// Внешняя операция для обработки запросов из облака.
    /// </summary>
    public class CloudOperationAttribute : Attribute
    {
    }
}
