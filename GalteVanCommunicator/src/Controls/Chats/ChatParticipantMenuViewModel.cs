/*
 * Backs a per-participant context menu with four fixed items: Call, Chat, Task and Profile. The
 * owner calls SetUserId for the participant, and each item's command reads that id when it runs.
 * Call and Chat pass the id to the shared contact commands, while Task and Profile build a web
 * link with GaltevanUrlService and hand the browser launch to Jobs.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Contacts;
using GalteVan.Communicator.Controls.Menu;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatParticipantMenuViewModel : MenuViewModel
{
    private readonly ContactCommandsViewModel m_contactCommandsViewModel;
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    private readonly GaltevanUrlService m_galtevanUrlService;

    private readonly MenuItemViewModel m_callMenuItem;
    private readonly MenuItemViewModel m_chatMenuItem;
    private readonly MenuItemViewModel m_taskMenuItem;
    private readonly MenuItemViewModel m_profileMenuItem;
    /// <summary>
    /// Stays 0 until SetUserId is called; commands read it at execution time, so the menu acts on
    /// whichever participant was set last.
    /// </summary>
    private long m_userId;

    public ChatParticipantMenuViewModel(ContactCommandsViewModel contactCommandsViewModel,
                                        Jobs jobs,
                                        ILogger<ChatMenuViewModel> logger,
                                        GaltevanUrlService galtevanUrlService)
        : base(null)
    {
        m_jobs = jobs;
        m_logger = logger;
        m_contactCommandsViewModel = contactCommandsViewModel;
        m_galtevanUrlService = galtevanUrlService;

        m_callMenuItem = new MenuItemViewModel
        {
            Image = "call_blue.svg",
            Text = "Call",
            ItemCommand = new Command(OnCallCommand)
        };

        m_chatMenuItem = new MenuItemViewModel
        {
            Image = "chat_blue.svg",
            Text = "Chat",
            ItemCommand = new Command(OnChatCommand)
        };

        m_taskMenuItem = new MenuItemViewModel
        {
            Image = "events.svg",
            Text = "Task",
            ItemCommand = new Command(OnTaskCommand)
        };

        m_profileMenuItem = new MenuItemViewModel
        {
            Image = "contacts.svg",
            Text = "Profile",
            ItemCommand = new Command(OnProfileCommand)
        };

        MenuItemViewModels = new[] { m_callMenuItem, m_chatMenuItem, m_taskMenuItem, m_profileMenuItem };
    }

    public void SetUserId(long userId)
    {
        m_userId = userId;
    }

    private void OnCallCommand()
    {
        // The id is passed as the command parameter; what happens with it is decided by
        // ContactCommandsViewModel.
        m_contactCommandsViewModel.CallCommand.Execute(m_userId);
    }

    private void OnChatCommand()
    {
        m_contactCommandsViewModel.ChatCommand.Execute(m_userId);
    }

    private void OnProfileCommand()
    {
        string link = m_galtevanUrlService.GetProfileLink(m_userId);
        // Opening the browser is not awaited here; Jobs receives the task, so this handler returns
        // at once.
        m_jobs.Add($"{nameof(ChatParticipantMenuViewModel)}.{nameof(OnProfileCommand)}", Browser.Default.OpenAsync(link));
    }

    private void OnTaskCommand()
    {
        // The new-task link takes a list of user ids; here it holds only this participant.
        string link = m_galtevanUrlService.GetNewTaskLink(new[] { m_userId });
        m_jobs.Add($"{nameof(ChatParticipantMenuViewModel)}.{nameof(OnTaskCommand)}", Browser.Default.OpenAsync(link));
    }
}
