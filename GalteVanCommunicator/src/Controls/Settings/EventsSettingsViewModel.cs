/*
 * Holds the editable state of the event notification and sound settings for a bindable settings
 * screen. Initialize copies a stored EventsSettings into two bindable properties and four ringtone
 * item view models, and ToSettings builds a new EventsSettings from their current values. When
 * SoundsEnabled changes, whether through a binding, the toggle command or Initialize, the
 * property-changed callback passes the new flag to all four ringtone items. Enum values are kept
 * as ints for binding and are cast back to their enums when saving.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.Controls.Settings
{
    public class EventsSettingsViewModel : BindableObject
    {
		readonly ILogger<EventsSettingsViewModel> m_logger;
		/// <summary>
		/// Defaults to the All notifications type, stored as an int. TwoWay binding lets edits in
		/// the view flow back into this property.
		/// </summary>
		public static readonly BindableProperty NotificationsProperty =
			BindableProperty.Create(nameof(Notifications), typeof(int), typeof(EventsSettingsViewModel), (int)NotificationsType.All, BindingMode.TwoWay);

		/// <summary>
		/// Defaults to true. The callback keeps the ringtone items' enabled state in step with this
		/// flag whenever the value changes.
		/// </summary>
		public static readonly BindableProperty SoundsEnabledProperty =
			BindableProperty.Create(nameof(SoundsEnabled), typeof(bool), typeof(EventsSettingsViewModel), true, BindingMode.TwoWay,
				propertyChanged: OnSoundsEnabledChanged);

		public EventsSettingsViewModel(ILogger<EventsSettingsViewModel> logger)
        {
			m_logger = logger;

			// All four items share one array holding every WaveFileType value as their selectable
			// choices.
			var soundTypes = Enum.GetValues<WaveFileType>();

			EventRingtoneSettingsViewModel = new SoundSettingItemViewModel {
				Text = "Event:", 
				RingtoneTypes = soundTypes
			};
			ChatRingtoneSettingsViewModel = new SoundSettingItemViewModel {
				Text = "Chat:",
				RingtoneTypes = soundTypes
			};
			ChatMessageRingtoneSettingsViewModel = new SoundSettingItemViewModel {
				Text = "Chat message:",
				RingtoneTypes = soundTypes
			};
			CallRingtoneSettingsViewModel = new SoundSettingItemViewModel {
				Text = "Call:",
				RingtoneTypes = soundTypes
			};

			// Gives the view a way to flip SoundsEnabled without binding to the bool directly.
			SoundsEnabledCommand = new Command(OnSoundsEnabledCommand);
		}

		public int Notifications
		{
			get => (int)GetValue(NotificationsProperty);
			set => SetValue(NotificationsProperty, value);
		}

		public bool SoundsEnabled
		{
			get => (bool)GetValue(SoundsEnabledProperty);
			set => SetValue(SoundsEnabledProperty, value);
		}

		public ICommand SoundsEnabledCommand { get; }

		public SoundSettingItemViewModel EventRingtoneSettingsViewModel { get; }
		public SoundSettingItemViewModel ChatRingtoneSettingsViewModel { get; }
		public SoundSettingItemViewModel ChatMessageRingtoneSettingsViewModel { get; }
		public SoundSettingItemViewModel CallRingtoneSettingsViewModel { get; }

		public void Initialize(EventsSettings eventsSettings)
		{
			// Any exception, such as a null eventsSettings, is logged and swallowed. Values
			// assigned before the failure stay in place.
			try
			{
				Notifications = (int)eventsSettings.Notifications;
				var soundsEnabled = eventsSettings.SoundsEnabled;
				this.SoundsEnabled = soundsEnabled;

				// The items are set directly because the changed callback runs only when the value
				// actually differs. With the default true and a stored true, the callback would
				// not run, so the items would not be updated.
				EventRingtoneSettingsViewModel.IsRingtoneEnabled = soundsEnabled;
				EventRingtoneSettingsViewModel.RingtoneType = (int)eventsSettings.EventRingtone;
				ChatRingtoneSettingsViewModel.IsRingtoneEnabled = soundsEnabled;
				ChatRingtoneSettingsViewModel.RingtoneType = (int)eventsSettings.ChatRingtone;
				ChatMessageRingtoneSettingsViewModel.IsRingtoneEnabled = soundsEnabled;
				ChatMessageRingtoneSettingsViewModel.RingtoneType = (int)eventsSettings.ChatMessageRingtone;
				CallRingtoneSettingsViewModel.IsRingtoneEnabled = soundsEnabled;
				CallRingtoneSettingsViewModel.RingtoneType = (int)eventsSettings.CallRingtone;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Error initializing EventsSettingsViewModel: {ex.Message}");
			}
		}

		/// <summary>
		/// Each call returns a new instance. Each int is cast straight back to its enum, so
		/// ringtone type 2 becomes (WaveFileType)2.
		/// </summary>
		public EventsSettings ToSettings()
		{
			return new EventsSettings {
				Notifications = (NotificationsType)Notifications,
				SoundsEnabled = this.SoundsEnabled,
				EventRingtone = (WaveFileType)EventRingtoneSettingsViewModel.RingtoneType,
				ChatRingtone = (WaveFileType)ChatRingtoneSettingsViewModel.RingtoneType,
				ChatMessageRingtone = (WaveFileType)ChatMessageRingtoneSettingsViewModel.RingtoneType,
				CallRingtone = (WaveFileType)CallRingtoneSettingsViewModel.RingtoneType
			};
		}

		private void OnSoundsEnabledCommand()
		{
			SoundsEnabled = !SoundsEnabled;
		}

		/// <summary>
		/// Static because it is registered on the property. The type check ignores any other
		/// bindable, and newValue is the bool that was just stored.
		/// </summary>
		public static void OnSoundsEnabledChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is EventsSettingsViewModel viewModel)
			{
				var soundsEnabled = (bool)newValue;

				viewModel.EventRingtoneSettingsViewModel.IsRingtoneEnabled = soundsEnabled;
				viewModel.ChatRingtoneSettingsViewModel.IsRingtoneEnabled = soundsEnabled;
				viewModel.ChatMessageRingtoneSettingsViewModel.IsRingtoneEnabled = soundsEnabled;
				viewModel.CallRingtoneSettingsViewModel.IsRingtoneEnabled = soundsEnabled;
			}
		}
	}
}
