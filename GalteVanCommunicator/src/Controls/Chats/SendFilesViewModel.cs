/*
 * Holds the state of a pending multi-file send for one chat: the chat id, a fixed list of file
 * items, the send and cancel commands, an alert view model and a sending flag. Initialize passes
 * initialization on to every item in turn.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GalteVan.Communicator.Controls.Alerts;

namespace GalteVan.Communicator.Controls.Chats;

public class SendFilesViewModel : IAttachmentViewModel, INotifyPropertyChanged
{
	public SendFilesViewModel(long chatId, IEnumerable<SendFileItemViewModel> items, Command<SendFilesViewModel> sendFilesCommand, Command<IAttachmentViewModel> cancelCommand)
	{
		ChatId = chatId;
		// ToArray takes a snapshot, so later changes to the passed sequence do not alter the item
		// list.
		SendFileItemViewModels = items.ToArray();
		SendFilesCommand = sendFilesCommand;
		CancelCommand = cancelCommand;
		AlertMessageViewModel = new AlertMessageViewModel(null);
	}

	public long ChatId { get; }

	public bool IsSending
	{
		get => m_isSending;
		set
		{
			// Assigning the current value raises no event, so bindings see one notification per
			// real change.
			if (m_isSending != value)
			{
				m_isSending = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSending)));
			}
		}
	}

	public AlertMessageViewModel AlertMessageViewModel { get; }

	public IReadOnlyCollection<SendFileItemViewModel> SendFileItemViewModels { get; }

	public Command<SendFilesViewModel> SendFilesCommand { get; }

	public Command<IAttachmentViewModel> CancelCommand { get; }

	public event PropertyChangedEventHandler PropertyChanged;

	public void Initialize()
	{
		foreach (var item in SendFileItemViewModels)
		{
			item.Initialize();
		}
	}

	private bool m_isSending;
}
