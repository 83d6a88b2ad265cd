/*
 * Holds one language choice. The code and name are set only at initialization, and SelectCommand
 * is what the item view runs when it is tapped.
 */
using System.ComponentModel;

namespace GalteVan.Communicator.Controls.Chats;

public class TranslationLanguageChoiceItemViewModel : INotifyPropertyChanged
{
	public string LanguageCode { get; init; } = null!;
	public string LanguageName { get; init; } = null!;

	public bool IsSelected
	{
		get => m_isSelected;
		set
		{
			// Equal values raise no event, so the item view recolours only on an actual change.
			if (m_isSelected != value)
			{
				m_isSelected = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
			}
		}
	}

	public Command<TranslationLanguageChoiceItemViewModel> SelectCommand { get; init; } = null!;

	public event PropertyChangedEventHandler? PropertyChanged;

	private bool m_isSelected;
}
