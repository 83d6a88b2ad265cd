/*
 * Connects the add-participants view model to the contacts list and controls when the combined
 * panel is open. The constructor puts the contacts list into chat mode so that each contact toggle
 * runs SwitchParticipantCommand. It also shares one filter panel between the two view models and
 * sends CloseCommand to Close. Whenever the participant list changes, the contacts list's checked
 * state is refreshed on a background job.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.Controls.Contacts;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatAddParticipantsWithContactsViewModel : INotifyPropertyChanged
{
    private readonly ILogger m_logger;
    private readonly Jobs m_jobs;
    private bool m_isVisible;

    public ChatAddParticipantsWithContactsViewModel(ContactsListViewModel contactsListViewModel, ChatAddParticipantsViewModel chatAddParticipantsViewModel,
        Jobs jobs, ILogger<ChatAddParticipantsWithContactsViewModel> logger)
    {
        m_logger = logger;
        m_jobs = jobs;

        ContactsListViewModel = contactsListViewModel;
        ContactsListViewModel.SetSavingSettingsEnabled(true);
        ContactsListViewModel.IsVisible = true;
        ContactsListViewModel.SetChatMode(true, chatAddParticipantsViewModel.SwitchParticipantCommand);
        chatAddParticipantsViewModel.ParticipantsChanged += OnParticipantsChanged;
        ContactsListViewModel.FilterPanelViewModel.CallsEnabled = false;
        ChatAddParticipantsViewModel = chatAddParticipantsViewModel;
        // Both view models use the same FilterPanelViewModel instance, so the search entry in the
        // participants view filters the contacts list.
        ChatAddParticipantsViewModel.FilterPanelViewModel = ContactsListViewModel.FilterPanelViewModel;
        ChatAddParticipantsViewModel.CloseCommand = new Command(Close);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ChatAddParticipantsViewModel ChatAddParticipantsViewModel { get; }

    public ContactsListViewModel ContactsListViewModel { get; }

    public bool IsVisible
    {
        get => m_isVisible;
        set
        {
            if (m_isVisible != value)
            {
                m_isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }
    }

    /// <summary>
    /// A closed chat hides the panel. A panel that is already open is left as it is, so a different
    /// chat needs Close first. A null chat passes both checks and opens the panel in create mode.
    /// </summary>
    public void Open(ChatInfo activeChat)
    {
        try
        {
            if (activeChat is { IsClosed: true })
            {
                IsVisible = false;
                return;
            }
            
            if (IsVisible || activeChat?.IsClosed == true)
            {
                return;
            }

            IsVisible = true;
            ChatAddParticipantsViewModel.SetChat(activeChat);
            ContactsListViewModel.Initialize();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Chat #{activeChat?.Id}: Failed to open add participant section for the chat");
        }
    }

    public void Close()
    {
        try
        {
            if (!IsVisible)
            {
                return;
            }
            
            // SetChat(null) clears the pending changes and raises ParticipantsChanged with an
            // empty array, which queues a checked-state update with no ids.
            IsVisible = false;
            ChatAddParticipantsViewModel.SetChat(null);

            // Contacts state is cleared later on the main thread, queued rather than run inline.
            MainThread.BeginInvokeOnMainThread(ContactsListViewModel.ClearStateOnMainThread);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed to close add participants section for the chat");
        }
    }

    private void OnParticipantsChanged(long[] participantIds)
    {
        // UpdateCheckedAsync starts at once and its task is handed to Jobs. This handler runs
        // while the participants view model holds its lock, so it only starts the work and does
        // not wait for it.
        m_jobs.Add(nameof(ChatAddParticipantsWithContactsViewModel) + "." + nameof(OnParticipantsChanged), ContactsListViewModel.UpdateCheckedAsync(participantIds));
    }
}
