/*
 * Immutable audio device choices: phone, microphone, speaker and ringing identifiers, with flags
 * telling whether the user picked each, plus processing options.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// The true defaults apply only through new(); default(AudioSettings) leaves them false.
/// </summary>
public readonly record struct AudioSettings()
{
	public const String USB_PHONE_NONE_ID = "none";

	public string? PhoneId { get; init; }

	public bool UsePhoneSharedMode { get; init; } = true;

	public string? MicrophoneId { get; init; }
	
	public bool IsMicrophoneSetByUser { get; init; }

	public string? SpeakerId { get; init; }

	public bool IsSpeakerSetByUser { get; init; }

	public string? RingingId { get; init; }

	public bool IsRingingSetByUser { get; init; }

	public bool UseDeepNoiseSuppression { get; init; } = true;

	public bool UseWasapi { get; init; } = true;

}
