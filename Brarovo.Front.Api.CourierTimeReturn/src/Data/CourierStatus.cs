namespace Brarovo.Front.Api.CourierTimeReturn.Data
{
    /// <summary>
    /// Статус курьера.
    /// </summary>
    public enum CourierStatus
    {
        /// <summary>
        /// Свободен.
        /// </summary>
        Free,
        /// <summary>
        /// Назначен на заказ.
        /// </summary>
        Appointed,
        /// <summary>
        /// В пути.
        /// </summary>
        OnWay
    }
}
