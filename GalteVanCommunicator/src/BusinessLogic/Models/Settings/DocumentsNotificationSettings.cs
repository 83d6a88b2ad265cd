namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о документах.
    /// </summary>
    public readonly record struct DocumentsNotificationSettings
    {
        /// <summary>
        /// Все уведомления.
        /// </summary>
        public bool All { get; init; }
    }
}
