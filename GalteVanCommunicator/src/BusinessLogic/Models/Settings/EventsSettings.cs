/*
 * Holds event alert choices: the notification mode, whether sounds play, and which wave file each
 * event kind uses.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// new() applies these defaults; default(EventsSettings) skips the initializers.
/// </summary>
public readonly record struct EventsSettings()
{
	#region Public properties

	public NotificationsType Notifications { get; init; } = NotificationsType.All;

	public bool SoundsEnabled { get; init; } = true;
	/// <summary>
	/// Each ringtone defaults to its matching WaveFileType member, so calls use WaveFileType.Call.
	/// </summary>
	public WaveFileType EventRingtone { get; init; } = WaveFileType.Event;
	public WaveFileType ChatRingtone { get; init; } = WaveFileType.Chat;
	public WaveFileType ChatMessageRingtone { get; init; } = WaveFileType.ChatMessage;
	public WaveFileType CallRingtone { get; init; } = WaveFileType.Call;

	#endregion Public properties
}
