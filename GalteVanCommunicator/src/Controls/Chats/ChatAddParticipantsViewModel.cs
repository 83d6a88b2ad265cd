/*
 * Tracks which users are to be added to or removed from a chat, or picked for a new chat, and
 * republishes the resulting participant list. SetChat chooses the mode and resets the pending
 * changes. OnSwitchParticipantCommand and OnRemoveCommand edit two pending sets, and each edit
 * recomputes the list through UpdateParticipants, which fills ParticipantListViewModel and raises
 * ParticipantsChanged. Apply takes a snapshot of the final ids and passes it to
 * ApplyCommandActionAsync on a background job. Writes to the chat and both sets happen under
 * m_lock.
 */
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;

using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Contacts;
using GalteVan.Communicator.Controls.Filters;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatAddParticipantsViewModel : INotifyPropertyChanged
{
    private readonly Jobs m_jobs;

    private readonly ILogger m_logger;
    private readonly UserService m_userService;
    private readonly ChatService m_chatService;
    private readonly object m_lock;
    /// <summary>
    /// Pending additions; in create mode these are the whole selection.
    /// </summary>
    private readonly HashSet<long> m_addedUsers;
    /// <summary>
    /// Pending removals of current members. After any switch or remove, an id is in at most one of
    /// the two sets.
    /// </summary>
    private readonly HashSet<long> m_removedUsers;

    private ChatInfo? m_activeChat;
    
    public ChatAddParticipantsViewModel(ContactsListViewModel contactsListViewModel, ChatParticipantListViewModel participantListViewModel,
        ChatService chatService, Jobs jobs, ILogger<ChatAddParticipantsViewModel> logger, UserService userService)
    {
        SwitchParticipantCommand = new Command<long>(OnSwitchParticipantCommand);
        ApplyCommand = new Command(OnApplyCommand);
        ParticipantListViewModel = participantListViewModel;
        ParticipantListViewModel.RemoveCommand = new Command<long>(OnRemoveCommand);
        m_chatService = chatService;
        m_jobs = jobs;
        m_logger = logger;
        m_userService = userService;
        m_addedUsers = [];
        m_removedUsers = [];
        m_lock = new object();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Command<long> SwitchParticipantCommand { get; }

    public ChatParticipantListViewModel ParticipantListViewModel { get; }

    public FilterPanelViewModel FilterPanelViewModel { get; set; } = null!;

    public ICommand ApplyCommand { get; }
    
    public ICommand CloseCommand { get; set; } = null!;

    public Func<long[], Task<bool>> ApplyCommandActionAsync { get; set; } = null!;

    /// <summary>
    /// A null chat means a new chat is being built; the view picks its header from this.
    /// </summary>
    public bool IsCreateMode => m_activeChat == null;

    /// <summary>
    /// Raised with the recomputed ids after every change, while m_lock is still held.
    /// </summary>
    public event Action<long[]>? ParticipantsChanged;

    /// <summary>
    /// Called with null both to start create mode and to leave edit mode. Clearing the sets and
    /// calling UpdateParticipants pushes a fresh list to listeners, which is empty in create mode.
    /// </summary>
    public void SetChat(ChatInfo? activeChat)
    {
        try
        {
            lock (m_lock)
            {
                m_activeChat = activeChat;
                m_addedUsers.Clear();
                m_removedUsers.Clear();

                UpdateParticipants();

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCreateMode)));
            }
            
            // Runs outside the lock and needs FilterPanelViewModel to be assigned first; if it is
            // not, the catch below logs the failure.
            FilterPanelViewModel.Text = string.Empty;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Chat #{m_activeChat?.Id}: Error opening add participants view to the chat '{nameof(ChatAddParticipantsViewModel)}': {ex.Message}");
        }
    }

    private void OnSwitchParticipantCommand(long userId)
    {
        try
        {
            lock (m_lock)
            {
                // Existing members toggle in the removal set, but the author is never newly marked
                // for removal; other ids toggle in the added set, and create mode always takes
                // that branch. Example: members {1,2}, author 1. Switching 2 marks it removed and
                // switching again restores it; switching 1 does nothing; switching 7 adds it and
                // switching again drops it.
                if (m_activeChat?.ParticipantIds.Contains(userId) == true)
                {
                    if (m_removedUsers.Contains(userId))
                    {
                        m_removedUsers.Remove(userId);
                    }
                    else if(m_activeChat?.AuthorId != userId)
                    {
                        m_removedUsers.Add(userId);
                    }
                    
                    m_addedUsers.Remove(userId);
                }
                else
                {
                    if (m_addedUsers.Contains(userId))
                    {
                        m_addedUsers.Remove(userId);
                    }
                    else
                    {
                        m_addedUsers.Add(userId);
                    }
                    
                    m_removedUsers.Remove(userId);
                }

                UpdateParticipants();
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Chat #{m_activeChat?.Id}: Error processing add to chat command in '{nameof(ChatAddParticipantsViewModel)}': {ex.Message}");
        }
    }

    private void UpdateParticipants()
    {
        if (m_activeChat != null)
        {
            // Example: members {1,2,3}, added {5}, removed {2}, current user 1 gives [3,5]. The
            // current user is always left out of the displayed list.
            long[] participants = m_activeChat.ParticipantIds
                .Union(m_addedUsers)
                .Except(m_removedUsers.Append(m_userService.CurrentUserId))
                .Distinct()
                .ToArray();
            ParticipantListViewModel.SetUsers(m_activeChat.AuthorId, participants);
            ParticipantsChanged?.Invoke(participants);
        }
        else
        {
            // Create mode has no author, so 0 is passed, and the list is just the selected ids.
            ParticipantListViewModel.SetUsers(0, m_addedUsers);
            ParticipantsChanged?.Invoke(m_addedUsers.ToArray());
        }
    }

    private void OnApplyCommand()
    {
        // Queued on Jobs under a fixed name, so the command returns without waiting for the apply
        // to finish.
        m_jobs.Add(nameof(OnApplyCommandAsync), OnApplyCommandAsync());
    }

    private async Task OnApplyCommandAsync()
    {
        try
        {
            long[] participants;
            lock (m_lock)
            {
                // Unlike UpdateParticipants, this starts from AssignedIds and keeps the current
                // user. The snapshot is taken under the lock, so later switches do not change what
                // is sent.
                participants = (m_activeChat?.AssignedIds ?? [])
                    .Union(m_addedUsers)
                    .Except(m_removedUsers)
                    .Distinct()
                    .ToArray();
            }
            
            // If no handler is set, a completed false task is awaited and nothing happens; the
            // handler's bool result is not used.
            await (ApplyCommandActionAsync?.Invoke(participants) ?? Task.FromResult(false));
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Chat #{m_activeChat?.Id}: Error processing apply command in '{nameof(ChatAddParticipantsViewModel)}': {ex.Message}");
        }
    }

    /// <summary>
    /// Handles the participant list's remove button. Unlike a switch, it neither toggles nor checks
    /// the author, so the id always ends up in the removal set.
    /// </summary>
    private void OnRemoveCommand(long userId)
    {
        try
        {
            lock (m_lock)
            {
                m_addedUsers.Remove(userId);

                if (!m_removedUsers.Contains(userId))
                {
                    m_removedUsers.Add(userId);
                }

                UpdateParticipants();
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Chat #{m_activeChat?.Id}: Error processing add to chat command in '{nameof(ChatAddParticipantsViewModel)}': {ex.Message}");
        }
    }
}
