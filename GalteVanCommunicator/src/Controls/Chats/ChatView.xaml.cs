/*
 * Shows a chat bound to a ChatViewModel, adds a desktop chat header bound to that model's header
 * view model, and passes each size change on to the fast-phrases view, logging any failure.
 */
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.BackgroundFrames;
using GalteVan.Communicator.Controls.Models;
using GalteVan.Communicator.Behaviors;

namespace GalteVan.Communicator.Controls.Chats;

public partial class ChatView
{
	public ChatView(ChatViewModel chatViewModel)
	{
		ChatViewModel = chatViewModel;
		BindingContext = chatViewModel;

		InitializeComponent();
		Grid chatHeaderView = new DesktopChatHeaderView();
		// OneTime means the header reads ChatHeaderViewModel once, so later replacing that
		// property will not update the header.
		chatHeaderView.SetBinding(BindingContextProperty, static (ChatViewModel viewModel) => viewModel.ChatHeaderViewModel, mode: BindingMode.OneTime);
		Children.Add(chatHeaderView);

		SizeChanged += OnSizeChanged;
	}

	public ChatViewModel ChatViewModel { get; }
	public ChatMessageFormView ChatMessageFormView => m_chatMessageFormView;

	private void OnSizeChanged(object? sender, EventArgs e)
	{
		try
		{
			fastPhrasesView.SetContainerSize(Bounds.Width, Bounds.Height);
		}
		catch (Exception exception)
		{
			// The failure is logged and not rethrown, so a resize error does not leave this event
			// handler.
			UILogger.LogError(exception, "Failed on size change in ChatView");
		}
	}
}
