namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о клиентах.
    /// </summary>
    public readonly record struct ClientsNotificationSettings
    {
        /// <summary>
        /// Все уведомления.
        /// </summary>
        public bool All { get; init; }
    }
}
