namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о службе оперативной поддержки.
    /// </summary>
    public readonly record struct ServiceDeskNotificationSettings()
    {
        /// <summary>
        /// Личное.
        /// </summary>
        public bool Personal { get; init; } = true;

        /// <summary>
        /// Назначенного.
        /// </summary>
        public bool Assigned { get; init; } = true;

        /// <summary>
        /// Зоны ответственности.
        /// </summary>
        public bool Responsibility { get; init; } = true;

        /// <summary>
        /// Группа поддержки.
        /// </summary>
        public bool Groups { get; init; } = true;
    }
}
