/*
 * Context menu for a chat journal entry, offering call, chat, task, profile and copy actions.
 * AdaptForChat must run before the menu is used: it stores the entry and hides items that don't
 * apply. Every action then reads that entry's participants or chat id. Long-running actions are
 * handed to Jobs under a named key, and Copy builds a plain-text summary of the chat and puts it
 * on the clipboard.
 */
using System;
using System.Text;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Menu;
using Command = Microsoft.Maui.Controls.Command;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatJournalContextMenuViewModel : MenuViewModel
{
  private readonly CallsService m_callsService;
  private readonly ChatService m_chatService;
  private readonly ILogger<ChatJournalContextMenuViewModel> m_logger;
  private readonly GaltevanUrlService m_galtevanUrlService;
  private readonly UserService m_userService;
  private readonly Jobs m_jobs;
  private readonly MenuItemViewModel m_callMenuItem;
  private readonly MenuItemViewModel m_chatMenuItem;
  private readonly MenuItemViewModel m_taskMenuItem;
  private readonly MenuItemViewModel m_profileMenuItem;
  private readonly MenuItemViewModel m_copyMenuItem;
  private ChatJournalItemViewModel m_itemViewModel;

  public ChatJournalContextMenuViewModel(CallsService callsService, ChatService chatService, ILogger<ChatJournalContextMenuViewModel> logger, GaltevanUrlService galtevanUrlService, UserService userService, Jobs jobs) : base(null)
  {
    m_callsService = callsService;
    m_chatService = chatService;
    m_logger = logger;
    m_galtevanUrlService = galtevanUrlService;
    m_userService = userService;
    m_jobs = jobs;
    m_callMenuItem = new MenuItemViewModel
    {
      HasBorder = true,
      Image = "calls_green.svg",
      ItemCommand = new Command(OnCallCommand),
      Text = "Call"
    };
    m_chatMenuItem = new MenuItemViewModel
    {
      Image = "chat_blue.svg",
      ItemCommand = new Command(OnChatCommand),
      Text = "Chat"
    };
    m_taskMenuItem = new MenuItemViewModel
    {
      HasBorder = true,
      Image = "events.svg",
      ItemCommand = new Command(OnTaskCommand),
      Text = "Task"
    };
    m_profileMenuItem = new MenuItemViewModel
    {
      Image = "contacts.svg",
      Text = "Profile",
      ItemCommand = new Command(OnProfileCommand),
      HasBorder = true
    };
    m_copyMenuItem = new MenuItemViewModel
    {
      Image = "copy.svg",
      Text = "Copy",
      ItemCommand = new Command(OnCopyCommand)
    };
    // The menu holds all five items at all times. AdaptForChat only changes the IsVisible flag of
    // Profile and Chat.
    MenuItemViewModels = new[]
    {
      m_callMenuItem,
      m_chatMenuItem,
      m_taskMenuItem,
      m_profileMenuItem,
      m_copyMenuItem
    };
  }

  public void AdaptForChat(ChatJournalItemViewModel itemViewModel)
  {
    m_itemViewModel = itemViewModel;
    // Profile appears only for single-participant entries. Chat is hidden when the entry is
    // already the active chat.
    m_profileMenuItem.IsVisible = itemViewModel.ParticipantIds.Count == 1;
    m_chatMenuItem.IsVisible = !itemViewModel.IsActive;
  }

  private void OnCallCommand()
  {
    // Like the other handlers, this reads m_itemViewModel, so AdaptForChat must already have
    // supplied an entry.
    m_jobs.Add("ChatJournalContextMenuViewModel.OnCallCommand", m_callsService.StartCallAsync(m_itemViewModel.ParticipantIds));
  }

  private void OnChatCommand()
  {
    m_jobs.Add("ChatJournalContextMenuViewModel.OnChatCommand", m_chatService.StartNewChatAsync(m_itemViewModel.ParticipantIds, true));
  }

  private void OnTaskCommand(object obj)
  {
    m_jobs.Add("ChatJournalContextMenuViewModel.OnTaskCommand", Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(m_galtevanUrlService.GetNewTaskLink(m_itemViewModel.ParticipantIds)));
  }

  private void OnProfileCommand(object obj)
  {
    // The same single-participant rule that sets Profile's visibility, checked again when the
    // command runs.
    if (m_itemViewModel.ParticipantIds.Count != 1)
      return;

    long userId = m_itemViewModel.ParticipantIds[0];
    m_jobs.Add("ChatJournalContextMenuViewModel.OnProfileCommand", Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(m_galtevanUrlService.GetProfileLink(userId)));
  }

  private void OnCopyCommand()
  {
    try
    {
      // With no entry the lookup uses id 0. A null result ends the copy silently.
      var chatInfo = m_chatService.GetChatInfo(m_itemViewModel?.ChatId ?? 0);
      if (chatInfo == null)
        return;

      var sb = new StringBuilder();
      sb.AppendLine(m_galtevanUrlService.GetChatLink(chatInfo.Id));
      // The chat date is converted to local time and written as day/month/year with a 24-hour
      // clock.
      sb.AppendLine(chatInfo.Date.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
      var user = m_userService.GetUser(chatInfo.AuthorId);
      if (user != null)
        sb.Append(user.Name).Append(", ");

      // Names are listed author first, then assigned users, each followed by ", ". Ids with no
      // known user are skipped.
      foreach (long participantId in chatInfo.AssignedIds)
      {
        user = m_userService.GetUser(participantId);
        if (user != null)
          sb.Append(user.Name).Append(", ");
      }

      // Trims the trailing separator, so "Ann, Bob, " becomes "Ann, Bob". If no name was added,
      // the text ends with a line break and is left as is.
      if (sb.Length > 2 && sb[^1] == ' ' && sb[^2] == ',')
        sb.Length -= 2;

      // The returned task is not awaited, so the catch covers only errors raised before it
      // returns.
      Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.SetTextAsync(sb.ToString());
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "Error coping chat to clipboard: " + ex.Message);
    }
  }
}
