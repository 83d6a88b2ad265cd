namespace GalteVan.Communicator.BusinessLogic.Models.Settings
{
    /// <summary>
    /// Настройки уведомлений о чатах.
    /// </summary>
    public readonly record struct ChatNotificationSettings()
    {
        /// <summary>
        /// Настройки уведомлений о персональных чатах.
        /// </summary>
        public ChatPersonalNotificationSettings Personal { get; init; } = new ChatPersonalNotificationSettings();

        /// <summary>
        /// Настройки уведомлений о публичных чатах.
        /// </summary>
        public ChatPublicNotificationSettings Public { get; init; } = new ChatPublicNotificationSettings();
    }

    /// <summary>
    /// Настройки уведомлений о персональных чатах.
    /// </summary>
    public readonly record struct ChatPersonalNotificationSettings()
    {
        /// <summary>
        /// Новый.
        /// </summary>
        public bool New { get; init; } = false;

        /// <summary>
        /// Сообщение.
        /// </summary>
        public bool Message { get; init; } = true;
    }

    /// <summary>
    /// Настройки уведомлений о публичных чатах.
    /// </summary>
    public readonly record struct ChatPublicNotificationSettings()
    {
        /// <summary>
        /// Новый.
        /// </summary>
        public bool New { get; init; } = true;

        /// <summary>
        /// Сообщение.
        /// </summary>
        public bool Message { get; init; } = true;
    }
}
