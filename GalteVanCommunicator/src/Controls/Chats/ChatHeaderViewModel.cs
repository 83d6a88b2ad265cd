/*
 * Supplies the header state for the active chat: topic, link text, participants, date, and a
 * mobile title/subtitle layout. Initialize switches chats, moves the StateChanged subscription and
 * re-derives every field through OnChatStateChanged; it also resets the menu and refreshes the
 * public-chat sub-view-model. UserService events refresh the online/last-seen subtitle of personal
 * chats on the main thread. Opening the add-participants view goes through a wrapper command that
 * can run only while the header is enabled and an externally assigned inner command can execute.
 * Dispose unhooks the service and chat events.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatHeaderViewModel : INotifyPropertyChanged, IDisposable
{
  private readonly ChatService m_chatService;
  private readonly Jobs m_jobs;
  private readonly ILogger m_logger;
  private readonly GaltevanUrlService m_galtevanUrlService;
  private readonly UserService m_userService;
  /// <summary>
  /// Wrapper exposed through OpenAddParticipantsViewCommand. Its CanExecute depends on IsEnabled
  /// and on m_openAddParticipantsCommand, so both setters call ChangeCanExecute.
  /// </summary>
  private readonly Command m_openAddParticipantsViewCommand;
  
  private ChatInfo m_activeChat;
  private string m_dateString;
  private string m_topic;
  private string m_chatLinkText;
  private string m_usersString;
  private string m_mobileTitle;
  private string m_mobileParticipantsSubtitle;
  private string m_mobileStatusSubtitle;
  private bool m_isEnabled;
  private bool m_isPublicChat;
  /// <summary>
  /// Inner command that the wrapper delegates to. It is set only through the
  /// OpenAddParticipantsViewCommand setter.
  /// </summary>
  private ICommand m_openAddParticipantsCommand;

  #region Constructors

  public ChatHeaderViewModel(ChatMenuViewModel chatMenuViewModel, PublicChatHeaderViewModel publicChatHeaderViewModel, ChatService chatService, Jobs jobs, ILogger<ChatHeaderViewModel> logger, GaltevanUrlService galtevanUrlService, UserService userService)
  {
    m_chatService = chatService;
    m_jobs = jobs;
    m_logger = logger;
    m_galtevanUrlService = galtevanUrlService;
    m_userService = userService;
    m_openAddParticipantsViewCommand = new Command(OnOpenAddParticipantsViewCommand, CanOpenAddParticipantsViewCommand);
    
    CompleteChatCommand = new Command(OnCompleteChatCommand);
    OpenChatLink = new Command(OnOpenChatLink);
    ChatMenuViewModel = chatMenuViewModel;
    PublicChatHeaderViewModel = publicChatHeaderViewModel;
    // The service holds these handlers until Dispose removes them.
    m_userService.OnlineUsersChanged += OnOnlineUsersChanged;
    m_userService.OnUserChanged += OnUserChanged;
  }

  #endregion
  
  #region Properties

  /// <summary>
  /// Тема беседы.
  /// </summary>
  public string Topic
  {
    get
    {
      return m_topic;
    }
    set
    {
      if (m_topic != value)
      {
        // The "[No topic]" placeholder is stored as null, so UpdateMobileHeaderState treats it
        // like a missing topic and shows no mobile title.
        if (value == "[No topic]")
          m_topic = null;
        else
          m_topic = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Topic)));
      }
    }
  }

  public bool IsEnabled
  {
    get
    {
      return m_isEnabled;
    }
    set
    {
      if (m_isEnabled != value)
      {
        m_isEnabled = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
        // Re-queries the wrapper command, whose CanExecute returns false whenever IsEnabled is
        // false.
        m_openAddParticipantsViewCommand.ChangeCanExecute();
      }
    }
  }

  public string ChatLinkText
  {
    get
    {
      return m_chatLinkText;
    }
    set
    {
      if (m_chatLinkText != value)
      {
        m_chatLinkText = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChatLinkText)));
      }
    }
  }


  public string UsersString
  {
    get
    {
      return m_usersString;
    }
    set
    {
      if (m_usersString != value)
      {
        m_usersString = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsersString)));
      }
    }
  }

  public string MobileTitle
  {
    get => m_mobileTitle;
    set
    {
      if (m_mobileTitle != value)
      {
        m_mobileTitle = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MobileTitle)));
        // IsMobileTitleVisible is computed from MobileTitle, so it gets its own notification.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMobileTitleVisible)));
      }
    }
  }

  public string MobileParticipantsSubtitle
  {
    get => m_mobileParticipantsSubtitle;
    set
    {
      if (m_mobileParticipantsSubtitle != value)
      {
        m_mobileParticipantsSubtitle = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MobileParticipantsSubtitle)));
      }
    }
  }

  public string MobileStatusSubtitle
  {
    get => m_mobileStatusSubtitle;
    set
    {
      if (m_mobileStatusSubtitle != value)
      {
        m_mobileStatusSubtitle = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MobileStatusSubtitle)));
        // IsMobileStatusSubtitleVisible is computed from MobileStatusSubtitle and is notified
        // alongside it.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMobileStatusSubtitleVisible)));
      }
    }
  }

  public string DateString
  {
    get
    {
      return m_dateString;
    }
    set
    {
      if (m_dateString != value)
      {
        m_dateString = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateString)));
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
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPublicChat)));
      }
    }
  }

  public bool IsMobileTitleVisible => !string.IsNullOrWhiteSpace(MobileTitle);

  public bool IsMobileStatusSubtitleVisible => !string.IsNullOrWhiteSpace(MobileStatusSubtitle);

  public ICommand CompleteChatCommand { get; }

  public ICommand OpenAddParticipantsViewCommand
  {
    get
    {
      return m_openAddParticipantsViewCommand;
    }
    // Assigning does not replace what the getter returns. The value becomes the inner target, and
    // the wrapper re-evaluates its CanExecute. Example: with IsEnabled true, assigning a command
    // whose CanExecute returns true makes the returned command executable.
    set
    {
      if (m_openAddParticipantsCommand != value)
      {
        m_openAddParticipantsCommand = value;
        m_openAddParticipantsViewCommand.ChangeCanExecute();
      }
    }
  }

  public ICommand OpenChatLink { get; }

  public ICommand CloseChatCommand { get; set; }

  public ChatMenuViewModel ChatMenuViewModel { get; }

  public PublicChatHeaderViewModel PublicChatHeaderViewModel { get; }

  #endregion

  #region Events

  /// <inheritdoc cref="INotifyPropertyChanged.PropertyChanged"/>
  public event PropertyChangedEventHandler PropertyChanged;

  #endregion

  #region Methods

    private bool CanOpenAddParticipantsViewCommand()
    {
      if (!IsEnabled)
      {
        return false;
      }

      // If no inner command has been assigned, the result is false.
      return m_openAddParticipantsCommand?.CanExecute(null) ?? false;
    }

    private void OnOpenAddParticipantsViewCommand()
    {
      // Checked again because Execute can be called without a prior CanExecute check.
      if (!CanOpenAddParticipantsViewCommand())
      {
        return;
      }

      m_openAddParticipantsCommand.Execute(null);
    }

    /// <inheritdoc cref="IDisposable.Dispose()"/>
    public void Dispose()
    {
      m_userService.OnlineUsersChanged -= OnOnlineUsersChanged;
      m_userService.OnUserChanged -= OnUserChanged;
      if (m_activeChat != null)
      {
        m_activeChat.StateChanged -= OnChatStateChanged;
      }
    }

    public void Initialize(ChatInfo activeChat)
    {
      try
      {
        // Re-initializing with the same instance is a no-op, which avoids a second StateChanged
        // subscription.
        if (m_activeChat == activeChat)
          return;

        if (m_activeChat != null)
          m_activeChat.StateChanged -= OnChatStateChanged;
        m_activeChat = activeChat;
        ChatMenuViewModel.CloseMenu();
        ChatMenuViewModel.SetChatInfo(activeChat);
        if (m_activeChat != null)
        {
          m_activeChat.StateChanged += OnChatStateChanged;
          // Called directly so the header fields are filled at once rather than on the chat's next
          // state change.
          OnChatStateChanged(m_activeChat);
        }

        PublicChatHeaderViewModel.Update(m_activeChat);
      }
      catch (Exception ex)
      {
        // Errors are logged and swallowed, so a failed switch can leave the header partly updated.
        m_logger?.LogError(ex, "Error initializing 'ChatHeaderViewModel: " + ex.Message);
      }
    }

    private void OnChatStateChanged(ChatInfo chatInfo)
    {
      try
      {
        if (m_activeChat != null)
        {
          Topic = m_activeChat.Topic;
          // The header is enabled only for open chats outside the personal group. Both closed
          // chats and personal chats disable the add-participants command.
          IsEnabled = !m_activeChat.IsClosed && m_activeChat.GroupId != ChatConstants.CHAT_GROUP_PERSONAL;
          ChatLinkText = $"#{m_activeChat.Id}";
          // UsersString and Topic must be assigned before UpdateMobileHeaderState, which reads
          // both.
          UsersString = m_chatService.GetParticipantString(m_activeChat);
          DateString = CalendarHelper.GetTimeString(m_activeChat.Date);
          Topic = m_activeChat.Topic;
          UpdateMobileHeaderState();
        }
        else
        {
          // With no active chat every field is cleared. IsEnabled false also disables the
          // add-participants command.
          Topic = null;
          IsEnabled = false;
          ChatLinkText = null;
          UsersString = null;
          DateString = null;
          Topic = null;
          MobileTitle = null;
          MobileParticipantsSubtitle = null;
          MobileStatusSubtitle = null;
        }
      }
      catch (Exception ex)
      {
        m_logger?.LogError(ex, $"Chat #{m_activeChat?.Id}: Error processing changes of chat state: {ex.Message}");
      }
    }

    private void OnCompleteChatCommand()
    {
      // Requires an active chat, because m_activeChat is dereferenced here. The completion task
      // runs under Jobs rather than being awaited.
      m_jobs.Add("ChatHeaderViewModel.CompleteChatAsync", m_chatService.CompleteChatAsync(m_activeChat.Id, m_activeChat.LastTid));
    }

    private void OnOpenChatLink(object obj)
    {
      try
      {
        string link = m_galtevanUrlService.GetChatLink(m_activeChat.Id);
        // The catch covers building the link. The browser task itself is handed to Jobs.
        m_jobs.Add("ChatHeaderViewModel.OnOpenChatLink", Browser.Default.OpenAsync(link));
      }
      catch (Exception ex)
      {
        m_logger?.LogError(ex, "Error opening chat link: " + ex.Message);
      }
    }

    private void UpdateMobileHeaderState()
    {
      var activeChat = m_activeChat;
      if (activeChat == null)
      {
        return;
      }

      // Personal chat: the participant string is the title, and the subtitle shows "online" or a
      // last-seen string instead of participants.
      if (activeChat.GroupId == ChatConstants.CHAT_GROUP_PERSONAL)
      {
        MobileTitle = UsersString;
        MobileParticipantsSubtitle = null;
        MobileStatusSubtitle = GetPersonalChatStatusSubtitle();
        return;
      }

      // Group chat without a topic: there is no title, and the participants move up into the
      // subtitle.
      if (string.IsNullOrWhiteSpace(Topic))
      {
        MobileTitle = null;
        MobileParticipantsSubtitle = UsersString;
        MobileStatusSubtitle = null;
        return;
      }

      MobileTitle = Topic;
      MobileParticipantsSubtitle = UsersString;
      MobileStatusSubtitle = null;
    }

    private string GetPersonalChatStatusSubtitle()
    {
      long participantId = GetPersonalParticipantId();
      // A result of 0 means the chat is not personal or has no participants, so no status line is
      // shown.
      if (participantId <= 0)
      {
        return null;
      }

      if (m_userService.IsUserOnline(participantId))
      {
        return "online";
      }

      // If the user is unknown, a null LastActivity is passed on to GetLastSeenString.
      return CalendarHelper.GetLastSeenString(m_userService.GetUser(participantId)?.LastActivity);
    }

    private long GetPersonalParticipantId()
    {
      var activeChat = m_activeChat;
      if (activeChat?.GroupId != ChatConstants.CHAT_GROUP_PERSONAL)
      {
        return 0;
      }

      if (activeChat.ParticipantIds.Length == 0)
      {
        return 0;
      }

      // The first participant id is taken as the other party of the personal chat.
      return activeChat.ParticipantIds[0];
    }

    private void OnOnlineUsersChanged()
    {
      // Only personal chats show online status, so other chats ignore presence changes.
      if (m_activeChat?.GroupId != ChatConstants.CHAT_GROUP_PERSONAL)
      {
        return;
      }

      // The refresh is posted to the MAUI main thread rather than run on the thread that raised
      // the event.
      MainThread.BeginInvokeOnMainThread(UpdateMobileHeaderState);
    }

    private void OnUserChanged(User user)
    {
      // Only changes to the participant shown in the current personal chat trigger a refresh.
      if (user == null || user.Id != GetPersonalParticipantId())
      {
        return;
      }

      MainThread.BeginInvokeOnMainThread(UpdateMobileHeaderState);
    }
    #endregion
}
