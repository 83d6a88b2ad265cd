namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о календаре.
    /// </summary>
    public readonly record struct CalendarNotificationSettings()
    {
        /// <summary>
        /// События.
        /// </summary>
        public bool Events { get; init; } = true;

        /// <summary>
        /// Напоминание.
        /// </summary>
        public bool Reminders { get; init; } = true;
    }
}
