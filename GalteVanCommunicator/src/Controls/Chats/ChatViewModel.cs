/*
 * Coordinates one chat screen by holding the header, message list, message form and fast-phrases
 * view models and routing commands between them. Initialize records the active chat, marks it
 * opened in ChatStorageService, closes the chat menu and the phrase panel, then queues the
 * children's initialization on the main thread. After every change to the fast-phrases panel's
 * IsOpened, the form's IsFastPhrasesOpen is set to the same value so both agree.
 */
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Models;

namespace GalteVan.Communicator.Controls.Chats
{
	public class ChatViewModel : IDisposable
	{
		#region Fields

		private readonly Jobs m_jobs;
		private readonly ILogger<ChatViewModel> m_logger;
		private readonly ChatStorageService m_chatStorageService;

		#endregion

		#region Constructors

		public ChatViewModel(
			Jobs jobs,
			ChatHeaderViewModel chatHeaderViewModel,
			ChatMessagesViewModel chatMessagesViewModel,
			ChatStorageService chatStorageService,
			ChatMessageFormViewModel chatMessageFormViewModel,
			FastPhrasesViewModel fastPhrasesViewModel,
			ILogger<ChatViewModel> logger)
		{
			m_chatStorageService = chatStorageService;

			m_jobs = jobs;
			m_logger = logger;
			ChatHeaderViewModel = chatHeaderViewModel;
			ChatMessagesViewModel = chatMessagesViewModel;

			ChatMessageFormViewModel = chatMessageFormViewModel;
			// The form raises this with the pressed point, which becomes the phrase panel's
			// position.
			ChatMessageFormViewModel.FastPhrasesClickedCommand = new Command<Point>(OnFastPhrasesClickedCommand);

			FastPhrasesViewModel = fastPhrasesViewModel;
			FastPhrasesViewModel.ClickPhraseCommand = new Command<string>(OnClickPhraseCommand);

			BackgroundClickedCommand = new Command(OnBackgroundClickedCommand);
		}

		#endregion

		#region Properties

		public ChatInfo? ActiveChat { get; private set; }

		public ChatHeaderViewModel ChatHeaderViewModel { get; }

		public ChatMessagesViewModel ChatMessagesViewModel { get; }

		public ChatMessageFormViewModel ChatMessageFormViewModel { get; }

		public FastPhrasesViewModel FastPhrasesViewModel { get; }

		public ICommand BackgroundClickedCommand { get; }

		#endregion

		#region Methods

		public void Dispose()
		{
			ChatHeaderViewModel.Dispose();
			ChatMessagesViewModel.Dispose();
			ChatMessageFormViewModel.Dispose();
		}

		/// <summary>
		/// A null chat clears the opened chat in storage. Failures are logged and not rethrown, so
		/// any later steps of the block are skipped.
		/// </summary>
		public void Initialize(ChatInfo? activeChat)
		{
			try
			{
				ActiveChat = activeChat;
				if (ActiveChat != null)
				{
					m_chatStorageService.SetOpened(activeChat);
				}
				else
				{
					m_chatStorageService.SetOpened(null);
				}
				ChatHeaderViewModel.ChatMenuViewModel.CloseMenu();
				// This is queued, not run. InitializeOnMainThread reads ActiveChat when it runs,
				// so a second Initialize before then gives all children the newer chat.
				MainThread.BeginInvokeOnMainThread(InitializeOnMainThread);
				FastPhrasesViewModel.IsOpened = false;
				ChatMessageFormViewModel.IsFastPhrasesOpen = false;
				m_logger?.LogDebug($"Chat #{activeChat?.Id}: is shown");
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Error initializing '{nameof(ChatViewModel)}': {ex.Message}");
			}
		}

		private void InitializeOnMainThread()
		{
			ChatMessageFormViewModel.Initialize(ActiveChat);
			ChatHeaderViewModel.Initialize(ActiveChat);
			ChatMessagesViewModel.InitializeOnMainThread(ActiveChat);
		}

		/// <summary>
		/// Toggles the panel. Initialize is queued through Jobs only on opening, while the position
		/// is updated on both opening and closing.
		/// </summary>
		private void OnFastPhrasesClickedCommand(Point argument)
		{
			FastPhrasesViewModel.IsOpened = !FastPhrasesViewModel.IsOpened;

			if (FastPhrasesViewModel.IsOpened)
			{
				m_jobs.Add(nameof(ChatViewModel) + "." + nameof(FastPhrasesViewModel.Initialize),
					FastPhrasesViewModel.Initialize(ActiveChat));
			}
			ChatMessageFormViewModel.IsFastPhrasesOpen = FastPhrasesViewModel.IsOpened;
			FastPhrasesViewModel.FastPhrasesPosition = new NullablePoint(argument.X, argument.Y);
		}

		private void OnBackgroundClickedCommand(object obj)
		{
			FastPhrasesViewModel.IsOpened = false;
			ChatMessageFormViewModel.IsFastPhrasesOpen = FastPhrasesViewModel.IsOpened;
		}

		/// <summary>
		/// An empty form takes the phrase as it is; otherwise the phrase is joined with one space,
		/// e.g. "Hello" and "thanks" give "Hello thanks". The panel is then toggled, which closes
		/// it if it was open.
		/// </summary>
		private void OnClickPhraseCommand(string phrase)
		{
			if (string.IsNullOrEmpty(ChatMessageFormViewModel.MessageText))
			{
				ChatMessageFormViewModel.MessageText = phrase;
			}
			else
			{
				ChatMessageFormViewModel.MessageText = $"{ChatMessageFormViewModel.MessageText} {phrase}";
			}
			FastPhrasesViewModel.IsOpened = !FastPhrasesViewModel.IsOpened;
			ChatMessageFormViewModel.IsFastPhrasesOpen = FastPhrasesViewModel.IsOpened;
		}

		#endregion
	}
}
