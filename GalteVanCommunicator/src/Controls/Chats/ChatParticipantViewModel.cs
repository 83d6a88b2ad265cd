using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// One participant in a chat's participant list: photo and name, replaced by a remove button while selected
/// (hovered or tapped); the chat's author is never offered for removal.
/// </summary>
public class ChatParticipantViewModel : INotifyPropertyChanged
{
    private readonly ILogger m_logger;
    private readonly bool m_isAuthor;
    private readonly UserType m_userType;
    private bool m_isSelected;

    public ChatParticipantViewModel(Jobs jobs,
                                    long userId,
                                    string name,
                                    bool isAuthor,
                                    Command<long> removeCommand,
                                    UserType userType,
                                    ILogger logger,
                                    PhotoService photoService)
    {
        UserId = userId;
        Name = name;
        m_isAuthor = isAuthor;
        RemoveCommand = removeCommand;
        m_userType = userType;
        m_logger = logger;

        UserPhotoViewModel = new UserPhotoViewModel(jobs, logger, photoService);
        SetSelectedCommand = new Command(OnSetSelectedCommand);
        UnsetSelectedCommand = new Command(OnUnsetSelectedCommand);
        SwitchDeleteButtonCommand = new Command(OnSwitchDeleteButtonCommand);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public long UserId { get; }

    public string Name { get; }

    public UserPhotoViewModel UserPhotoViewModel { get; }

    public Command<long> RemoveCommand { get; }

    public ICommand SetSelectedCommand { get; }

    public ICommand UnsetSelectedCommand { get; }

    public ICommand SwitchDeleteButtonCommand { get; }

    public bool IsSelected
    {
        get => m_isSelected;
        set
        {
            // The author cannot be removed from the chat, so the remove button never shows for them.
            if (m_isSelected == value || (value && m_isAuthor))
                return;

            m_isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// Loads the photo; groups and departments have none, so they get the placeholder.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            await UserPhotoViewModel.InitializeAsync(m_userType == UserType.User ? UserId : 0).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error initializing ChatParticipantViewModel: {ex.Message}");
        }
    }

    private void OnSetSelectedCommand() => IsSelected = true;

    private void OnUnsetSelectedCommand() => IsSelected = false;

    private void OnSwitchDeleteButtonCommand() => IsSelected = !IsSelected;
}
