namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о почте.
    /// </summary>
    public readonly record struct EmailsNotificationSettings
    {
        /// <summary>
        /// Личное.
        /// </summary>
        public bool Personal { get; init; }

        /// <summary>
        /// Предоставленных вами прав.
        /// </summary>
        public bool Permission { get; init; }

        /// <summary>
        /// Назначенных.
        /// </summary>
        public bool Assigned { get; init; }
    }
}
