using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Filters the opened chats by type (all, chats with colleagues, public chats with site visitors) and marks each
/// type that has unread chats; a selection made by the user refreshes the list through the given action.
/// </summary>
public class ChatTypeFilterViewModel
{
	public ChatTypeFilterViewModel(Action selectionChanged)
	{
		m_selectionChanged = selectionChanged;
		Items =
		[
			new ChatTypeFilterItemViewModel("All", static chat => true),
			new ChatTypeFilterItemViewModel("Colleagues", static chat => !chat.IsPublic),
			new ChatTypeFilterItemViewModel("Public", static chat => chat.IsPublic),
		];
		m_selectedItem = Items[0];
		m_selectedItem.IsSelected = true;
		SelectCommand = new Command<ChatTypeFilterItemViewModel>(OnSelectCommand);
	}

	public IReadOnlyList<ChatTypeFilterItemViewModel> Items { get; }

	public Command<ChatTypeFilterItemViewModel> SelectCommand { get; }

	public bool IsAllSelected => m_selectedItem == Items[0];

	public bool Matches(ChatInfo chat) => m_selectedItem.Matches(chat);

	/// <summary>
	/// Marks each type that has an opened chat with unread messages.
	/// </summary>
	public void UpdateMarkers(IEnumerable<ChatInfo> openedChats)
	{
		ChatInfo[] unreadChats = openedChats.Where(c => c.HasNewMessages).ToArray();
		foreach (ChatTypeFilterItemViewModel item in Items)
			item.HasNewMessages = unreadChats.Any(item.Matches);
	}

	public void ClearMarkers()
	{
		foreach (ChatTypeFilterItemViewModel item in Items)
			item.HasNewMessages = false;
	}

	/// <summary>
	/// Switches to the chat's own type when the current selection would hide the chat being opened; the caller
	/// refreshes the list.
	/// </summary>
	public void SelectForChat(ChatInfo? chat)
	{
		if (chat is null || Matches(chat))
			return;

		Select(Items.Skip(1).First(i => i.Matches(chat)));
	}

	private void OnSelectCommand(ChatTypeFilterItemViewModel item)
	{
		if (item is null || item == m_selectedItem)
			return;

		Select(item);
		m_selectionChanged?.Invoke();
	}

	private void Select(ChatTypeFilterItemViewModel item)
	{
		m_selectedItem.IsSelected = false;
		m_selectedItem = item;
		m_selectedItem.IsSelected = true;
	}

	private readonly Action m_selectionChanged;
	private ChatTypeFilterItemViewModel m_selectedItem;
}
