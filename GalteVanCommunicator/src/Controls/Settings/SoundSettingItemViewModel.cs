/*
 * View model for one sound setting row: a label, the available ringtone types, the chosen type and
 * an enabled flag. Only RingtoneType and IsRingtoneEnabled raise PropertyChanged, so bindings see
 * later changes to just those two.
 */
using System.ComponentModel;

using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.Controls.Settings;

public class SoundSettingItemViewModel : INotifyPropertyChanged
{

	// ========================
	// Private fields
	// ========================

	private int m_ringtoneType;
	private bool m_isRingtoneEnabled;

	#region Properties (4)

	public WaveFileType[] RingtoneTypes { get; set; }

	public string Text { get; set; }

	/// <summary>
	/// Raises PropertyChanged on every set, even when the new value equals the old one.
	/// </summary>
	public int RingtoneType
	{
		get => m_ringtoneType;
		set
		{
			m_ringtoneType = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RingtoneType)));
		}
	}

	public bool IsRingtoneEnabled
	{
		get => m_isRingtoneEnabled;
		set
		{
			m_isRingtoneEnabled = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRingtoneEnabled)));
		}
	}

	#endregion Properties

	#region Events (1)

	public event PropertyChangedEventHandler PropertyChanged;

	#endregion Events
}
