namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о телефонии.
    /// </summary>
    public readonly record struct TelephonyNotificationSettings()
    {
        /// <summary>
        /// Входящий.
        /// </summary>
        public bool Incoming { get; init; } = true;
    }
}
