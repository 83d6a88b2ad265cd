/*
 * Holds the compose-form state for whichever chat is active and keeps a draft of unsent text per
 * chat, so switching chats restores what was typed. Initialize swaps the active chat. It saves the
 * outgoing chat's text into the draft map, moves the StateChanged subscription to the new chat and
 * loads that chat's draft. Sending text and picking files run as tasks handed to Jobs. A
 * successful send drops the draft and clears the box, and a failed one shows the alert.
 * OpenedChatListUpdated prunes drafts of chats that are no longer open, and Dispose detaches both
 * event handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Alerts;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatMessageFormViewModel: INotifyPropertyChanged, IDisposable
{
	private readonly ChatService m_chatService;
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	/// <summary>
	/// Drafts keyed by chat id. Written when leaving a chat in Initialize, read when returning to
	/// it, and removed after a successful send or when the chat leaves the opened list. Send
	/// completion runs after ConfigureAwait(false), so it can touch this map off the UI thread.
	/// </summary>
	private readonly ConcurrentDictionary<long, string> m_chatIdToNotSentMessageMap;
	private ChatInfo m_activeChat;
	private string m_messageText;
	/// <summary>
	/// Stops overlapping sends when the command fires repeatedly. Reset in the finally of
	/// SendMessageAsync and on every Initialize.
	/// </summary>
	private bool m_isSending;
	private bool m_isEnabled;
	private bool m_isPublicChat;
	private bool m_isFastPhrasesOpen;

	public ChatMessageFormViewModel(Jobs jobs, ChatService chatService, ILogger<ChatMessageFormViewModel> logger)
	{
		m_jobs = jobs;
		m_chatService = chatService;
		m_logger = logger;
		m_chatIdToNotSentMessageMap = new ConcurrentDictionary<long, string>();

		// Stays subscribed for the view-model's lifetime; Dispose removes it.
		m_chatService.OpenedChatListUpdated += OnOpenedChatListUpdated;
		
		SendMessageCommand = new Command(SendMessage);
		OpenFilePickerCommand = new Command(OnOpenFilePickerCommand);

		AlertMessageViewModel = new AlertMessageViewModel(new Command<AlertMessageViewModel>(OnCloseAlertMessageCommand));
	}
	
	public AlertMessageViewModel AlertMessageViewModel { get; }

	public string MessageText
	{
		get => m_messageText;
		set
		{
			if (m_messageText != value)
			{
				m_messageText = value;
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.MessageText)));
			}
		}
	}

	public bool IsEnabled
	{
		get => m_isEnabled;
		private set
		{
			if (m_isEnabled != value)
			{
				m_isEnabled = value;
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsEnabled)));
			}
		}
	}

	public bool IsPublicChat
	{
		get => m_isPublicChat;
		private set
		{
			if (m_isPublicChat != value)
			{
				m_isPublicChat = value;
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsPublicChat)));
			}
		}
	}

	public bool IsFastPhrasesOpen
	{
		get =>  m_isFastPhrasesOpen;
		set
		{
			if (m_isFastPhrasesOpen != value)
			{
				m_isFastPhrasesOpen = value;
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsFastPhrasesOpen)));
			}
		}
	}

	public Jobs Jobs => m_jobs;

	public void Initialize(ChatInfo activeChat)
	{
		try
		{
			// The same instance means there is nothing to swap; returning early keeps the current
			// text instead of replacing it with the stored draft.
			if (ReferenceEquals(m_activeChat, activeChat))
				return;
			
			if (m_activeChat != null)
			{
				m_activeChat.StateChanged -= OnChatStateChanged;
				// Stores the current text as the leaving chat's draft: typing "hi" in chat 5 and
				// switching to chat 7 stores 5→"hi", and returning to chat 5 restores "hi".
				m_chatIdToNotSentMessageMap[m_activeChat.Id] = this.MessageText;
			}
			
			m_activeChat = activeChat;
			
			if(m_activeChat != null)
			{
				m_activeChat.StateChanged += OnChatStateChanged;
				
				IsEnabled = !activeChat.IsClosed;
				
				if (m_chatIdToNotSentMessageMap.TryGetValue(m_activeChat.Id, out string chatMessage))
					MessageText = chatMessage;
				else
					MessageText = string.Empty;
			}
			else
			{
				MessageText = string.Empty;
				
				IsEnabled = false;
			}

			IsPublicChat = m_activeChat?.IsPublic == true;
			
			// Clears the in-flight flag so a send still pending for the previous chat does not
			// block sending in the new one.
			m_isSending = false;
		}
		catch (Exception e)
		{
			m_logger?.LogError(e, "Error initializing 'ChatMessageFormViewModel: " + e.Message);
		}
	}

	public ICommand OpenFilePickerCommand { get; }

	public ICommand SendMessageCommand { get; }
	
	public ICommand OnCtrlTabCommand { get; set; }
	
	public ICommand OnCtrlShiftTabCommand { get; set; }

	public Command<Microsoft.Maui.Graphics.Point> FastPhrasesClickedCommand { get; set; }

	private void SendMessage()
	{
		// The async method starts when called; Jobs receives the running task under this name.
		m_jobs.Add(nameof(this.SendMessageAsync), this.SendMessageAsync());
	}

	private async Task SendMessageAsync()
	{
		if (m_isSending)
			return;
		
		// Captured before the await so later checks refer to the chat the message went to, even if
		// the user switches chats meanwhile.
		long? chatId = this.m_activeChat?.Id;
		if (chatId == null)
			return;
		
		try
		{
			m_isSending = true;

			// Only trailing whitespace is dropped; text that is all whitespace becomes empty and
			// just clears the box without sending.
			string messageText = this.MessageText.TrimEnd();
			if (string.IsNullOrEmpty(messageText))
			{
				this.MessageText = string.Empty;
				return;
			}
			
			(bool sendStatus, string errorMessage) = await m_chatService.SendChatMessageAsync(
				chatId.Value, this.m_activeChat.LastTid, messageText).ConfigureAwait(false);

			if (sendStatus)
			{
				m_chatIdToNotSentMessageMap.TryRemove(chatId.Value, out var _);
				// Clears the box only if the same chat is still active; otherwise the box now
				// holds another chat's draft.
				if (this.m_activeChat?.Id == chatId.Value)
					this.MessageText = string.Empty;
				this.AlertMessageViewModel.Hide();
			}
			else
				this.AlertMessageViewModel.Show(string.IsNullOrWhiteSpace(errorMessage) ? "Can't send message" : $"Can't send message. {errorMessage}");
		}
		catch (Exception e)
		{
			m_logger.LogError(e, $"Error sending message to the chat '{chatId}': {e.Message}");
		}
		finally
		{
			m_isSending = false;
		}
	}

	private void OnOpenFilePickerCommand()
	{
		m_jobs.Add(nameof(OnOpenFilePickerCommandAsync), OnOpenFilePickerCommandAsync());
	}

	private async Task OnOpenFilePickerCommandAsync()
	{
		try
		{
			var resultList = await FilePicker.PickMultipleAsync();
			// SendFilesAsync treats a null or empty pick result as nothing to send.
			await SendFilesAsync(resultList).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			m_logger?.LogError(e, "Error opening file picker in ChatMessageFormViewModel: " + e.Message);
		}
	}

	private async Task SendFilesAsync(IEnumerable<FileResult> resultList)
	{
		try
		{
			if (resultList?.Any() == true)
			{
				var filesToSend = resultList.Select(f => new SendFile
				{
					FullPath = f.FullPath,
					ContentType = f.ContentType
				}).ToArray();
				
				// Sends to the chat that is active when the picker returns, not when it was
				// opened.
				await m_chatService.SendFilesAsync(this.m_activeChat.Id, this.m_activeChat.LastTid, filesToSend).ConfigureAwait(false);
			}
		}
		catch (Exception e)
		{
			m_logger?.LogError(e, "Failed to send files in chat messages form view model");
		}
	}

	private void OnChatStateChanged(ChatInfo chatInfo)
	{
		// Recomputed from the current active chat rather than from the event argument.
		IsEnabled = m_activeChat != null && !m_activeChat.IsClosed;
	}

	private void OnOpenedChatListUpdated()
	{
		try
		{
			var openedChatList = this.m_chatService.GetOpenedChatList();

			// No open chats left: every draft and the visible text are discarded.
			if (openedChatList.Count == 0)
			{
				MessageText = string.Empty;
				
				m_chatIdToNotSentMessageMap.Clear();
			}
			else
			{
				// Keys on a ConcurrentDictionary returns a snapshot, so removing entries inside
				// this loop is allowed. The draft of a chat that is no longer open is dropped, and
				// the box is cleared if that chat is active.
				foreach (long chatId in m_chatIdToNotSentMessageMap.Keys)
				{
					if (!openedChatList.Any(c=>c.Id == chatId))
					{
						m_chatIdToNotSentMessageMap.TryRemove(chatId, out var _);
						
						if (chatId == this.m_activeChat?.Id)
							MessageText = string.Empty;
					}
				}
			}
		}
		catch (Exception e)
		{
			m_logger?.LogError(e, "Error processing update of opened chat list in chat message form view model");
		}
	}
	
	private void OnCloseAlertMessageCommand(AlertMessageViewModel model)
	{
		AlertMessageViewModel?.Hide();
	}

	#region IDisposable Support

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Only detaches event handlers; stored drafts are left as they are.
	/// </summary>
	public void Dispose()
	{
		if (m_activeChat != null)
		{
			m_activeChat.StateChanged -= OnChatStateChanged;
		}
		
		m_chatService.OpenedChatListUpdated -= OnOpenedChatListUpdated;
	}

	#endregion
}
