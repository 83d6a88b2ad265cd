namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о доске.
    /// </summary>
    public readonly record struct BoardNotificationSettings
    {
        /// <summary>
        /// Все уведомления.
        /// </summary>
        public bool All { get; init; }
    }
}
