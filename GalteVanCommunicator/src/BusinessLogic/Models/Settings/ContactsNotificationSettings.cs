namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о контактах.
    /// </summary>
    public readonly record struct ContactsNotificationSettings
    {
        /// <summary>
        /// Все уведомления.
        /// </summary>
        public bool All { get; init; }
    }
}
