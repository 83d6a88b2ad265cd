/*
 * Builds the right-click menu for one calls journal entry. The constructor creates eight fixed
 * items, each bound to a private handler. AdaptForCall must run with the selected entry before any
 * item is used, because it stores the entry that every handler reads and sets which items are
 * visible and which carry a border for that entry. Handlers don't await their work: calls, chats
 * and browser pages are queued on Jobs as named tasks. Copy builds text for the clipboard.
 * Participant details come from UserService lookups at the moment of use.
 */
using Microsoft.Extensions.Logging;
using System.Text;
using System.Linq;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Helpers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System;
using GalteVan.Communicator.BusinessLogic.Models;

namespace GalteVan.Communicator.Controls.CallsJournal;

public class CallsJournalContextMenuViewModel : MenuViewModel
{
    private readonly CallsService m_callsService;
    private readonly ChatService m_chatService;
    private readonly ILogger<CallsJournalContextMenuViewModel> m_logger;
    private readonly GaltevanUrlService m_galtevanUrlService;
    private readonly UserService m_userService;
    private readonly Jobs m_jobs;

    private readonly MenuItemViewModel m_callMenuItem;
    private readonly MenuItemViewModel m_callMobileMenuItem;
    private readonly MenuItemViewModel m_chatMenuItem;
    private readonly MenuItemViewModel m_taskMenuItem;
    private readonly MenuItemViewModel m_profileMenuItem;
    private readonly MenuItemViewModel m_createContactViewModel;
    private readonly MenuItemViewModel m_createOrganizationViewModel;
    private readonly MenuItemViewModel m_copyMenuItem;

    /// <summary>
    /// The entry the menu currently acts on. Only AdaptForCall assigns it, so each command handler
    /// relies on that call having happened first.
    /// </summary>
    private CallsJournalItemViewModel m_itemViewModel;

    public CallsJournalContextMenuViewModel(CallsService callsService, ChatService chatService,
        ILogger<CallsJournalContextMenuViewModel> logger, GaltevanUrlService galtevanUrlService, UserService userService, Jobs jobs) : base(null)
    {
        m_callsService = callsService;
        m_chatService = chatService;
        m_logger = logger;
        m_galtevanUrlService = galtevanUrlService;
        m_userService = userService;
        m_jobs = jobs;

        m_callMenuItem = new MenuItemViewModel()
        {
            Image = "calls_green.svg",
            ItemCommand = new Command(OnCallCommand),
            Text = "Call",
        };

        m_callMobileMenuItem = new MenuItemViewModel()
        {
            Image = "calls_mobile_green.svg",
            Text = "Call mobile",
            ItemCommand = new Command(OnCallMobileCommand),
            HasBorder = true,
        };

        m_chatMenuItem = new MenuItemViewModel()
        {
            Image = "chat_blue.svg",
            ItemCommand = new Command(OnChatCommand),
            Text = "Chat"
        };

        m_taskMenuItem = new MenuItemViewModel()
        {
            HasBorder = true,
            Image = "events.svg",
            ItemCommand = new Command(OnTaskCommand),
            Text = "Task"
        };

        m_profileMenuItem = new MenuItemViewModel()
        {
            Image = "contacts.svg",
            Text = "Profile",
            ItemCommand = new Command(OnProfileCommand),
            HasBorder = true,
        };

        m_createContactViewModel = new MenuItemViewModel()
        {
            Image = "contacts.svg",
            ItemCommand = new Command(OnCreateContactCommand),
            Text = "Add contact"
        };

        m_createOrganizationViewModel = new MenuItemViewModel()
        {
            HasBorder = true,
            Image = "contacts.svg",
            ItemCommand = new Command(OnCreateOrganizationCommand),
            Text = "Add organization"
        };

        m_copyMenuItem = new MenuItemViewModel()
        {
            Image = "copy.svg",
            Text = "Copy",
            ItemCommand = new Command(OnCopyCommand)
        };

        // This list sets the display order. AdaptForCall only toggles IsVisible, so the same eight
        // items stay in the list for every entry.
        MenuItemViewModels =
        [
            m_callMenuItem,
            m_callMobileMenuItem,
            m_chatMenuItem,
            m_taskMenuItem,
            m_profileMenuItem,
            m_createContactViewModel,
            m_createOrganizationViewModel,
            m_copyMenuItem,
        ];
    }

    public void AdaptForCall(CallsJournalItemViewModel itemViewModel)
    {
        m_itemViewModel = itemViewModel;
        // Profile is offered only for a positive ParticipantId, the same condition
        // OnProfileCommand checks before opening the link.
        m_profileMenuItem.IsVisible = itemViewModel.ParticipantId > 0;

        // A null ParticipantIds makes the lifted comparison false, so it falls to the else branch
        // just like an empty list. Entries with participants get Chat and Task, and entries
        // without get the two "add" items instead.
        if (m_itemViewModel.ParticipantIds?.Count > 0)
        {
            m_chatMenuItem.IsVisible = true;
            m_taskMenuItem.IsVisible = true;
            m_createContactViewModel.IsVisible = false;
            m_createOrganizationViewModel.IsVisible = false;
        }
        else
        {
            m_chatMenuItem.IsVisible = false;
            m_taskMenuItem.IsVisible = false;
            m_createContactViewModel.IsVisible = true;
            m_createOrganizationViewModel.IsVisible = true;
        }

        // The lookup runs even when ParticipantId is 0; a null result is tolerated by the ?. check
        // below.
        User genericUser = m_userService.GetUser(itemViewModel.ParticipantId);

        // Call mobile appears only for a known participant with a mobile number. The border then
        // moves from Call to Call mobile, so the call pair always ends with exactly one bordered
        // item whichever way this goes.
        if (m_itemViewModel.ParticipantId > 0 &&
            !string.IsNullOrEmpty(genericUser?.MobileNumber))
        {
            m_callMobileMenuItem.IsVisible = true;
            m_callMobileMenuItem.HasBorder = true;
            m_callMenuItem.HasBorder = false;
        }
        else
        {
            m_callMobileMenuItem.IsVisible = false;
            m_callMobileMenuItem.HasBorder = false;
            m_callMenuItem.HasBorder = true;
        }
    }

    /// <summary>
    /// Targets are tried in priority order: the single participant id, then the raw phone number,
    /// then the participant id list. If none is set, the handler does nothing.
    /// </summary>
    private void OnCallCommand()
    {
        if (m_itemViewModel.ParticipantId > 0)
        {
            m_jobs.Add("CallsJournalItemViewModel.StartCallAsync", m_callsService.StartCallAsync(
                [m_itemViewModel.ParticipantId]));
        }
        else if (!string.IsNullOrEmpty(m_itemViewModel.PhoneNumber))
        {
            m_jobs.Add(nameof(CallsJournalContextMenuViewModel) + '.' + nameof(OnCallCommand),
                m_callsService.StartCallAsync(m_itemViewModel.PhoneNumber));
        }
        else if (m_itemViewModel.ParticipantIds?.Count > 0)
        {
            m_jobs.Add(nameof(CallsJournalContextMenuViewModel) + '.' + nameof(OnCallCommand),
                m_callsService.StartCallAsync(m_itemViewModel.ParticipantIds));
        }
    }

    private void OnCallMobileCommand()
    {
        // The user is looked up again at click time, and the mobile number is normalized before
        // the call is started.
        User user = m_userService.GetUser(m_itemViewModel.ParticipantId);
        m_jobs.Add(nameof(CallsJournalContextMenuViewModel) + '.' + nameof(OnCallCommand),
                m_callsService.StartCallAsync(PhoneNormalizer.NormalizePhone(user.MobileNumber)));
    }

    private void OnChatCommand()
    {
        m_jobs.Add(
            nameof(CallsJournalContextMenuViewModel) + '.' + nameof(OnChatCommand),
            m_chatService.StartNewChatAsync(m_itemViewModel.ParticipantIds, true));
    }

    private void OnTaskCommand()
    {
        // The new-task link is built from the participant ids and opened in the default browser as
        // a tracked job.
        m_jobs.Add(nameof(CallsJournalContextMenuViewModel) + '.' + nameof(OnTaskCommand),
            Browser.Default.OpenAsync(m_galtevanUrlService.GetNewTaskLink(m_itemViewModel.ParticipantIds)));
    }

    private void OnCreateContactCommand()
    {
        // Without a phone number there is nothing to prefill, so no page opens.
        if (!string.IsNullOrEmpty(m_itemViewModel.PhoneNumber))
        {
            m_jobs.Add(
                nameof(CallsJournalContextMenuViewModel) + '.' + nameof(OnCreateContactCommand),
                Browser.Default.OpenAsync(m_galtevanUrlService.GetCreateContactLink(m_itemViewModel.PhoneNumber)));
        }
    }

    private void OnCreateOrganizationCommand()
    {
        if (!string.IsNullOrEmpty(m_itemViewModel.PhoneNumber))
        {
            m_jobs.Add(nameof(CallsJournalContextMenuViewModel) + '.' + nameof(OnCreateOrganizationCommand),
                Browser.Default.OpenAsync(m_galtevanUrlService.GetCreateOrganizationLink(m_itemViewModel.PhoneNumber)));
        }
    }

    private void OnProfileCommand()
    {
        if (m_itemViewModel.ParticipantId > 0)
        {
            m_jobs.Add(
                nameof(CallsJournalContextMenuViewModel) + '.' + nameof(OnProfileCommand),
                Browser.Default.OpenAsync(m_galtevanUrlService.GetProfileLink(m_itemViewModel.ParticipantId)));
        }
    }

    /// <summary>
    /// Copied text has two lines: the caller identity (a bare phone number for unknown callers
    /// and/or participant names joined by ", "), then the local start time as day/month/year
    /// hour:minute followed by the duration in parentheses.
    /// </summary>
    private void OnCopyCommand()
    {
        try
        {
            StringBuilder builder = new StringBuilder();

            // The raw number is used only when the entry has no single known participant.
            if (!string.IsNullOrEmpty(m_itemViewModel.PhoneNumber) && m_itemViewModel.ParticipantId == 0)
            {
                builder.Append(m_itemViewModel.PhoneNumber);
            }

            // A null id list is treated as empty, and ids with no matching user are skipped.
            foreach (long id in m_itemViewModel.ParticipantIds ?? Enumerable.Empty<long>())
            {
                User user = m_userService.GetUser(id);
                if (user is not null)
                {
                    builder.Append(user.Name).Append(", ");
                }
            }
            // Removes the trailing ", " left by the loop; for example "Ann, Bob, " becomes "Ann,
            // Bob". The length check keeps the index lookup builder[^2] in range.
            if (builder.Length > 2 && builder[^1] is ' ' && builder[^2] is ',')
            {
                builder.Length -= 2;
            }
            builder.AppendLine();

            // TimeStart is converted to local time before formatting, so the copied time matches
            // the user's clock.
            builder.Append(m_itemViewModel.TimeStart.ToLocalTime().ToString("dd/MM/yyyy HH:mm")).Append(" (");
            if (string.IsNullOrEmpty(m_itemViewModel.Duration))
            {
                builder.Append(m_itemViewModel.Duration);
            }
            else
            {
                builder.Append(m_itemViewModel.Duration);
            }
            builder.Append(')');

            Clipboard.SetTextAsync(builder.ToString());
        }
        catch (Exception e)
        {
            // The ?. on m_itemViewModel lets the log line itself succeed even when no entry has
            // been set.
            m_logger?.LogError(e,
                $"Error coping call (#{m_itemViewModel?.Id}) from journal to clipboard: {e.Message}");
        }
    }
}
