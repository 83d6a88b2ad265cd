/*
 * Turns a chat's ChatInfo into the organization name shown on the chat label, whether that name
 * may be clicked, and the command that opens the organization's page in the browser. Update is
 * called with each chat; it remembers the ChatInfo and sets Organization and
 * IsOrganizationClickable, whose change notifications drive the label's text, visibility and hover
 * behavior. The command later reads the remembered ChatInfo, so it always acts on the chat from
 * the latest Update.
 */
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatOrganizationViewModel : INotifyPropertyChanged
{
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    private readonly GaltevanUrlService m_galtevanUrlService;

    private bool m_isOrganizationClickable;
    private string m_organization;
    /// <summary>
    /// Kept from the last Update only so OpenOrganizationCommand can pick the client id or contact
    /// URL.
    /// </summary>
    private ChatInfo m_chatInfo;

    public ChatOrganizationViewModel(Jobs jobs,
                                     ILogger logger,
                                     GaltevanUrlService galtevanUrlService)
    {
        m_jobs = jobs;
        m_logger = logger;
        m_galtevanUrlService = galtevanUrlService;

        OpenOrganizationCommand = new Command(OnOpenOrganizationCommand);
    }

    public string Organization
    {
        get => m_organization;
        private set
        {
            // Notifies only on a real change, so repeating Update with the same chat raises no
            // events; the other setter follows the same rule.
            if (m_organization != value)
            {
                m_organization = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Organization)));
            }
        }
    }

    public bool IsOrganizationClickable
    {
        get => m_isOrganizationClickable;
        private set
        {
            if (m_isOrganizationClickable != value)
            {
                m_isOrganizationClickable = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOrganizationClickable)));
            }
        }
    }

    public ICommand OpenOrganizationCommand { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    public void Update(ChatInfo chatInfo)
    {
        m_chatInfo = chatInfo;

        // A null chat or a non-public one clears the name, which the view then hides.
        if (chatInfo?.IsPublic != true)
        {
            Organization = null;
            IsOrganizationClickable = false;
            return;
        }

        // Names are tried in the order ClientName, ContactName, Company; e.g. an empty ClientName
        // and a ContactName of "Acme" give Organization "Acme", clickable, while only a Company
        // shows the company but leaves it unclickable.
        if (!string.IsNullOrEmpty(chatInfo.PublicUserInfo.ClientName))
        {
            Organization = chatInfo.PublicUserInfo.ClientName;
            IsOrganizationClickable = true;
            return;
        }

        if (!string.IsNullOrEmpty(chatInfo.PublicUserInfo.ContactName))
        {
            Organization = chatInfo.PublicUserInfo.ContactName;
            IsOrganizationClickable = true;
            return;
        }

        Organization = chatInfo.PublicUserInfo?.Company;
        IsOrganizationClickable = false;
    }

    private void OnOpenOrganizationCommand()
    {
        try
        {
            // A positive client id wins over a contact URL, and with neither the command does
            // nothing; the browser task goes to Jobs instead of being awaited.
            if (m_chatInfo?.PublicUserInfo.ClientId is { } clientId && clientId > 0)
            {
                m_jobs.Add(
                    $"{nameof(ChatOrganizationViewModel)}.{nameof(OnOpenOrganizationCommand)}.Client",
                    Browser.Default.OpenAsync(m_galtevanUrlService.GetOrganizationLink(clientId)));
            }
            else if (m_chatInfo?.PublicUserInfo.ContactUrl is { } contactUrl && !string.IsNullOrEmpty(contactUrl))
            {
                m_jobs.Add(
                    $"{nameof(ChatOrganizationViewModel)}.{nameof(OnOpenOrganizationCommand)}.Contact",
                    Browser.Default.OpenAsync(m_galtevanUrlService.GetLink(contactUrl)));
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error opening organization link");
        }
    }
}
