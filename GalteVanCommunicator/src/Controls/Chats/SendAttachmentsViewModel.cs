/*
 * Collects pending chat attachments (clipboard bitmaps or sets of files) for the active chat,
 * shows them, and sends or cancels them. Additions and removals can come from background jobs, so
 * they go into two concurrent queues. ProcessAttachmentQueuesOnMainThread, scheduled on the main
 * thread after each enqueue, then applies them to the observable collection.
 * InitializeOnMainThread must run on the main thread whenever the active chat changes; it drops
 * pending items and hides the panel. Send commands start jobs that call the chat service and, on
 * success, queue the item for removal, and removed bitmap items are disposed.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats
{
	public class SendAttachmentsViewModel : INotifyPropertyChanged
	{
		public SendAttachmentsViewModel(AttachmentService attachmentService, ChatService chatService,
			ClipboardService clipboardService, Jobs jobs, ILogger<SendAttachmentsViewModel> logger, PhotoService photoService,
			UserService userService)
		{
			m_attachmentService = attachmentService;
			m_chatService = chatService;
			m_clipboardService = clipboardService;
			m_jobs = jobs;
			m_logger = logger;
			m_userService = userService;
			AttachmentViewModels = new();
			PasteFromClipboardCommand = new Command(OnPasteFromClipboardCommand);
			m_addAttachmentQueue = new ConcurrentQueue<IAttachmentViewModel>();
			m_removeAttachmentQueue = new ConcurrentQueue<IAttachmentViewModel>();
			// These commands are handed to each attachment view model; the cancel command routes
			// to RemoveAttachment, so cancelling and a successful send share one removal path.
			m_sendBitmapCommand = new Command<SendBitmapViewModel>(OnSendBitmapCommand);
			m_sendFilesCommand = new Command<SendFilesViewModel>(OnSendFilesCommand);
			m_cancelSendCommand = new Command<IAttachmentViewModel>(RemoveAttachment);
			// The user id is captured once here, while UserName is refreshed on every chat
			// initialization.
			UserId = userService.CurrentUserId;
			// The photo is not loaded here; ProcessAttachmentQueuesOnMainThread loads it the first
			// time attachments become visible.
			UserPhotoViewModel = new UserPhotoViewModel(m_jobs, m_logger, photoService);
			AttachmentViewModels.CollectionChanged += OnAttachmentViewModelsChanged;
		}

		public UserPhotoViewModel UserPhotoViewModel { get; }

		public long UserId { get; }

		public string? UserName
		{
			get => m_userName;
			private set
			{
				// Like IsVisible, PropertyChanged is raised only when the value actually changes.
				if (m_userName != value)
				{
					m_userName = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName)));
				}
			}
		}

		public bool IsVisible
		{
			get => m_isVisible;
			private set
			{
				if (m_isVisible != value)
				{
					m_isVisible = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
				}
			}
		}

		public ICommand PasteFromClipboardCommand { get; }

		public RangeObservableCollection<IAttachmentViewModel> AttachmentViewModels { get; }
		public event PropertyChangedEventHandler? PropertyChanged;

		public void InitializeOnMainThread(ChatInfo? activeChat)
		{
			try
			{
				if (!MainThread.IsMainThread)
				{
					m_logger?.LogError("Attempt to initialize SendAttachmentsViewModel on thread that is not Main.");
					return;
				}

				// Reference comparison: passing the same chat instance keeps pending attachments,
				// while a different instance, even with the same Id, clears them.
				if (ReferenceEquals(m_activeChat, activeChat))
					return;

				m_activeChat = activeChat;
				
				AttachmentViewModels.ClearByRemove();
				// Additions still queued for the previous chat are dropped so they cannot appear
				// after the switch.
				m_addAttachmentQueue.Clear();

				UserName = m_userService.GetCurrentUser()?.Name;
				IsVisible = false;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error initializing SendAttachmentsViewModel: {Message}", ex.Message);
			}
		}

		/// <summary>
		/// The async work is registered with Jobs rather than awaited, so the command returns at
		/// once.
		/// </summary>
		private void OnPasteFromClipboardCommand() => m_jobs.Add("PasteFromClipboardAsync", OnPasteFromClipboardCommandAsync());

		private async Task OnPasteFromClipboardCommandAsync()
		{
			// When the clipboard holds both a bitmap and files, only the bitmap is added.
			if (m_clipboardService.HasBitmap())
				await AddBitmapMessageAsync().ConfigureAwait(false);
			else if (m_clipboardService.HasFiles())
				await AddSendFilesMessage().ConfigureAwait(false);
		}

		public void AddSendingFiles(IEnumerable<ClipboardFile>? files)
		{
			try
			{
				// Null input or a list with no valid file ends here with no change; of a file with
				// content and a file whose path no longer exists, only the first is kept.
				var clipboardFiles = files?.Where(IsValidClipboardFile).ToArray() ?? [];
				if (clipboardFiles.Length == 0)
					return;

				var sendFileItemViewModels = clipboardFiles.Select(f => new SendFileItemViewModel(f, m_logger)).ToArray();
				// The chat Id is stamped on the item so send commands can ignore items made for
				// another chat; with no active chat the dereference throws and the catch logs it.
				var sendFilesVm = new SendFilesViewModel(m_activeChat!.Id, sendFileItemViewModels, m_sendFilesCommand, m_cancelSendCommand);
				m_addAttachmentQueue.Enqueue(sendFilesVm);

				// The item is queued and shown before Initialize runs on the thread pool, so it
				// can be visible while still initializing.
				MainThread.BeginInvokeOnMainThread(ProcessAttachmentQueuesOnMainThread);
				m_jobs.Add($"{nameof(SendAttachmentsViewModel)}.{nameof(AddSendingFiles)}", Task.Run(sendFilesVm.Initialize));
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error adding files in SendAttachmentsViewModel: {Message}", ex.Message);
			}
		}

		private async Task AddBitmapMessageAsync()
		{
			try
			{
				// The stream is disposed when this method returns, after LoadData has run.
				using var bitmapStream = await m_clipboardService.OpenBitmapStreamAsync().ConfigureAwait(false);
				if (bitmapStream == null)
					return;

				var sendBitmapViewModel = new SendBitmapViewModel(m_activeChat!.Id, m_sendBitmapCommand, m_cancelSendCommand, m_logger);
				// A bitmap that fails to load never reaches the collection, so it is disposed here
				// instead of on removal.
				if (!sendBitmapViewModel.LoadData(bitmapStream))
				{
					sendBitmapViewModel.Dispose();
					return;
				}

				m_addAttachmentQueue.Enqueue(sendBitmapViewModel);

				MainThread.BeginInvokeOnMainThread(ProcessAttachmentQueuesOnMainThread);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error adding bitmap message in SendAttachmentsViewModel: {Message}", ex.Message);
			}
		}

		private async Task AddSendFilesMessage()
		{
			try
			{
				var clipboardFiles = await m_clipboardService.GetFilesAsync().ConfigureAwait(false);

				AddSendingFiles(clipboardFiles);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error adding files message in SendAttachmentsViewModel: {Message}", ex.Message);
			}
		}

		private void RemoveAttachment(IAttachmentViewModel attachmentViewModel)
		{
			try
			{
				// This can be called from send jobs on background threads, so the removal itself
				// waits for the main thread.
				m_removeAttachmentQueue.Enqueue(attachmentViewModel);

				MainThread.BeginInvokeOnMainThread(ProcessAttachmentQueuesOnMainThread);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Failed to remove attachment");
			}
		}

		private void OnSendBitmapCommand(SendBitmapViewModel sendBitmapViewModel)
		{
			// m_activeChat is read once so the chat check and the send use the same chat even if
			// the active chat changes meanwhile.
			var chatInfo = m_activeChat;
			var chatId = chatInfo?.Id;
			// After a chat switch, a stale item's send command does nothing.
			if (chatId == sendBitmapViewModel?.ChatId)
				m_jobs.Add(nameof(OnSendBitmapCommandAsync), OnSendBitmapCommandAsync(chatInfo!, sendBitmapViewModel));
		}

		private void OnSendFilesCommand(SendFilesViewModel sendFilesViewModel)
		{
			var chatInfo = m_activeChat;
			var chatId = chatInfo?.Id;
			if (chatId == sendFilesViewModel?.ChatId)
				m_jobs.Add(nameof(OnSendFileListCommandAsync), OnSendFileListCommandAsync(chatInfo!, sendFilesViewModel));
		}

		private async Task OnSendFileListCommandAsync(ChatInfo chatInfo, SendFilesViewModel sendFilesViewModel)
		{
			try
			{
				// Files are checked again at send time; a file deleted since it was added is
				// skipped, so of three items with one deleted, two are sent.
				var sendFiles = sendFilesViewModel.SendFileItemViewModels
					.Where(i => IsValidClipboardFile(i.ClipboardFile))
					.Select(i => new SendFile
					{
						FullPath = i.ClipboardFile.FullPath,
						ContentType = i.ClipboardFile.ContentType,
						FileName = i.ClipboardFile.FileName,
						Content = i.ClipboardFile.Content
					})
					.ToArray();
				if (sendFiles.Length == 0)
				{
					// If no file survives the check, nothing is sent and the item stays with an
					// error alert.
					sendFilesViewModel.AlertMessageViewModel.Show(AlertMessageType.Error, "Can't send files");
					return;
				}

				sendFilesViewModel.IsSending = true;
				sendFilesViewModel.AlertMessageViewModel.Hide();

				var sent = await m_chatService.SendFilesAsync(chatInfo.Id, chatInfo.LastTid, sendFiles).ConfigureAwait(false);

				// IsSending is reset before the result is checked; an exception from the send
				// resets it in the catch block and shows the error alert.
				sendFilesViewModel.IsSending = false;
				// On failure the item stays in the list with an alert, so it can be sent again.
				if (sent)
					RemoveAttachment(sendFilesViewModel);
				else
					sendFilesViewModel.AlertMessageViewModel.Show(AlertMessageType.Error, "Can't send files");
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error processing send files command in SendAttachmentsViewModel: {Message}", ex.Message);
				sendFilesViewModel.IsSending = false;
				sendFilesViewModel.AlertMessageViewModel.Show(AlertMessageType.Error, "Can't send files");
			}
		}

		private async Task OnSendBitmapCommandAsync(ChatInfo chatInfo, SendBitmapViewModel sendBitmapViewModel)
		{
			try
			{
				// IsSending is set and any earlier alert hidden before the await; both the result
				// path and the catch reset it.
				sendBitmapViewModel.IsSending = true;
				sendBitmapViewModel.AlertMessageViewModel.Hide();

				var sent = await m_chatService.SendChatBitmapAsync(chatInfo.Id, chatInfo.LastTid, sendBitmapViewModel.BitmapBuffer,
					sendBitmapViewModel.BitmapBufferLength).ConfigureAwait(false);

				sendBitmapViewModel.IsSending = false;
				if (sent)
					RemoveAttachment(sendBitmapViewModel);
				else
					sendBitmapViewModel.AlertMessageViewModel.Show(AlertMessageType.Error, "Can't send bitmap");
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error processing send bitmap command in SendAttachmentsViewModel: {Message}", ex.Message);
				sendBitmapViewModel.IsSending = false;
				sendBitmapViewModel.AlertMessageViewModel.Show(AlertMessageType.Error, "Can't send bitmap");
			}
		}

		private void ProcessAttachmentQueuesOnMainThread()
		{
			try
			{
				if (!MainThread.IsMainThread)
				{
					m_logger?.LogError("Attempt to process attachments queues in SendAttachmentsViewModel on thread that is not Main.");
					return;
				}

				// Additions are applied before removals, so an item queued for both in one pass
				// ends up removed.
				while (m_addAttachmentQueue.TryDequeue(out var sendAttachmentViewModel))
					AttachmentViewModels.Add(sendAttachmentViewModel);

				while (m_removeAttachmentQueue.TryDequeue(out var sendAttachmentViewModel))
				{
					AttachmentViewModels.Remove(sendAttachmentViewModel);

					// Bitmap items are disposed here whether or not Remove found them in the
					// collection.
					if (sendAttachmentViewModel is SendBitmapViewModel sendBitmapViewModel)
						sendBitmapViewModel.Dispose();
				}

				// The panel is shown exactly when at least one attachment remains.
				IsVisible = AttachmentViewModels.Any();

				// A ParticipantId of 0 is taken to mean the photo has not been loaded yet.
				if (IsVisible && UserPhotoViewModel.ParticipantId == 0)
				{
					m_jobs.Add($"{nameof(SendAttachmentsViewModel)}.{nameof(UserPhotoViewModel)}.{nameof(UserPhotoViewModel.InitializeAsync)}", UserPhotoViewModel.InitializeAsync(UserId));
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error processing attachments queues in SendAttachmentsViewModel: {Message}", ex.Message);
			}
		}

		private void OnAttachmentViewModelsChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			try
			{
				// Only Remove actions dispose bitmaps here; other actions, such as Replace or
				// Reset, dispose nothing.
				if (e.Action == NotifyCollectionChangedAction.Remove)
					foreach (var item in e.OldItems!)
						if (item is SendBitmapViewModel sendBitmapViewModel)
							sendBitmapViewModel.Dispose();
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Failed on attachment view models changed");
			}
		}

		/// <summary>
		/// A file counts as valid if it has non-empty in-memory content, or if it has a non-blank
		/// path that exists on disk; for example, null content with a blank path is invalid.
		/// </summary>
		private static bool IsValidClipboardFile(ClipboardFile? clipboardFile) =>
			clipboardFile?.Content?.Length > 0 
			|| string.IsNullOrWhiteSpace(clipboardFile?.FullPath) == false && System.IO.File.Exists(clipboardFile.FullPath);

		private readonly AttachmentService m_attachmentService;
		private readonly ChatService m_chatService;
		private readonly ClipboardService m_clipboardService;
		private readonly Jobs m_jobs;
		private readonly ILogger? m_logger;
		private readonly Command<SendBitmapViewModel> m_sendBitmapCommand;
		private readonly Command<SendFilesViewModel> m_sendFilesCommand;
		private readonly Command<IAttachmentViewModel> m_cancelSendCommand;
		private readonly UserService m_userService;
		/// <summary>
		/// Filled from any thread and drained only on the main thread by
		/// ProcessAttachmentQueuesOnMainThread.
		/// </summary>
		private readonly ConcurrentQueue<IAttachmentViewModel> m_addAttachmentQueue;
		private readonly ConcurrentQueue<IAttachmentViewModel> m_removeAttachmentQueue;
		/// <summary>
		/// Set only by InitializeOnMainThread, and read by the add and send paths to get the chat
		/// Id.
		/// </summary>
		private ChatInfo? m_activeChat;
		private bool m_isVisible;
		private string? m_userName;
	}
}
