using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// One chat type in the opened chats filter: its title, which chats it shows, whether it is selected and whether
/// one of its chats has unread messages.
/// </summary>
public class ChatTypeFilterItemViewModel : INotifyPropertyChanged
{
	public ChatTypeFilterItemViewModel(string title, Func<ChatInfo, bool> matches)
	{
		Title = title;
		m_matches = matches;
	}

	public string Title { get; }

	public bool IsSelected
	{
		get => m_isSelected;
		set
		{
			if (m_isSelected != value)
			{
				m_isSelected = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
			}
		}
	}

	public bool HasNewMessages
	{
		get => m_hasNewMessages;
		set
		{
			if (m_hasNewMessages != value)
			{
				m_hasNewMessages = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNewMessages)));
			}
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public bool Matches(ChatInfo chat) => m_matches(chat);

	private readonly Func<ChatInfo, bool> m_matches;
	private bool m_isSelected;
	private bool m_hasNewMessages;
}
