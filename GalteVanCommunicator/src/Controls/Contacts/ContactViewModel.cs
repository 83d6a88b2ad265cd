/*
 * Holds the per-contact state behind one contacts-list row and a name-based ordering for such
 * rows. The view model keeps selection, check, visibility and chat-mode flags, and raises
 * PropertyChanged only when a value actually changes. Selecting a row recomputes which call
 * buttons show, based on the shared MainCallActionsViewModel's view type and chat mode. It also
 * notifies the owner through the onSelected callback. Long press and OpenContextMenu both route to
 * the owner's context-menu callback. ContactViewModelComparer orders rows by the user names it
 * looks up in UserService.
 */
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.Controls.Users;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Contacts;

/// <summary>
/// Row view model whose boolean flags drive the row's buttons and checkbox; InitializeAsync loads
/// the preview once, and Dispose only marks the instance so later initialization is skipped.
/// </summary>
public class ContactViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly ILogger m_logger;
    /// <summary>
    /// Called with this row each time IsSelected turns true, never when it turns false.
    /// </summary>
    private Action<ContactViewModel>? m_onSelected;
    /// <summary>
    /// Receives this row and an optional screen point; the point is null when the menu comes from a
    /// long press.
    /// </summary>
    private Action<ContactViewModel, Point?>? m_openContextMenu;
    private bool m_isFavorite;
    private bool m_isSelected;
    private bool m_isChecked;
    private bool m_isVisible;
    private bool m_isCommonButtonsVisible;
    private bool m_isAddToCallButtonVisible;
    private bool m_isCheckboxVisible;
    private bool m_isTransferToMainCallButtonVisible;
    private User m_user;
    private bool m_isChatModeEnabled;
    /// <summary>
    /// Starts as the command passed to the constructor and is replaced only through SetChatMode.
    /// </summary>
    private Command<long>? m_switchParticipantCommand;

    /// <summary>
    /// Call and chat commands are shared from contactCommandsViewModel rather than created per row,
    /// so they take a user id as their parameter.
    /// </summary>
    public ContactViewModel(Jobs jobs, User user, bool isChatModeEnabled, Command<long> switchParticipantCommand, PhotoService photoService, ILogger logger,
        ContactCommandsViewModel contactCommandsViewModel, MainCallActionsViewModel mainCallActionsViewModel, Action<ContactViewModel>? onSelected,
        Action<ContactViewModel, Point?>? openContextMenu, bool isFavorite = false)
    {
        m_user = user;
        m_isFavorite = isFavorite;
        m_openContextMenu = openContextMenu;
        m_logger = logger;
        m_isChatModeEnabled = isChatModeEnabled;
        m_switchParticipantCommand = switchParticipantCommand;
        m_onSelected = onSelected;
        // Rows start visible; every other flag starts false until UpdateButtonVisibility or a
        // setter changes it.
        m_isVisible = true;

        MainCallActionsViewModel = mainCallActionsViewModel;

        CallCommand = contactCommandsViewModel.CallCommand;
        ChatCommand = contactCommandsViewModel.ChatCommand;

        SetSelectedCommand = new Command(SetSelected);
        UnsetSelectedCommand = new Command(UnsetSelected);
        LongPressCommand = new Command(OnLongPressCommand);

        UserPreviewViewModel = new UserPreviewViewModel(jobs, user, m_logger, photoService);

        // Runs last because it reads MainCallActionsViewModel and the chat-mode field assigned
        // above.
        UpdateButtonVisibility();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Command<long>? SwitchParticipantCommand
    {
        get => m_switchParticipantCommand;
        private set
        {
            if (m_switchParticipantCommand != value)
            {
                m_switchParticipantCommand = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SwitchParticipantCommand)));
            }
        }
    }

    public bool IsChatModeEnabled
    {
        get => m_isChatModeEnabled;
        private set
        {
            if (m_isChatModeEnabled != value)
            {
                m_isChatModeEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChatModeEnabled)));
            }
        }
    }

    public bool IsFavorite => m_isFavorite;

    public bool IsInitialized { get; private set; }

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// The field is stored before UpdateButtonVisibility runs, because that method reads
    /// IsSelected.
    /// </summary>
    public bool IsSelected
    {
        get => m_isSelected;
        set
        {
            if (m_isSelected != value)
            {
                m_isSelected = value;
                UserPreviewViewModel.UpdateDisplayStatus(m_isSelected);
                UpdateButtonVisibility();
                // The owner's callback runs before PropertyChanged is raised, so it can react, for
                // example by clearing other rows, while this row is already marked selected.
                if (m_isSelected)
                    m_onSelected?.Invoke(this);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    public MainCallActionsViewModel MainCallActionsViewModel { get; }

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

    public bool IsCommonButtonsVisible
    {
        get => m_isCommonButtonsVisible;
        set
        {
            if (m_isCommonButtonsVisible != value)
            {
                m_isCommonButtonsVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCommonButtonsVisible)));
            }
        }
    }

    public bool IsAddToCallButtonVisible
    {
        get => m_isAddToCallButtonVisible;
        set
        {
            if (m_isAddToCallButtonVisible != value)
            {
                m_isAddToCallButtonVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAddToCallButtonVisible)));
            }
        }
    }

    public bool IsCheckboxVisible
    {
        get => m_isCheckboxVisible;
        set
        {
            if (m_isCheckboxVisible != value)
            {
                m_isCheckboxVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckboxVisible)));
            }
        }
    }

    public bool IsTransferToMainCallButtonVisible
    {
        get => m_isTransferToMainCallButtonVisible;
        set
        {
            if (m_isTransferToMainCallButtonVisible != value)
            {
                m_isTransferToMainCallButtonVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTransferToMainCallButtonVisible)));
            }
        }
    }

    public bool IsChecked
    {
        get => m_isChecked;
        set
        {
            if (m_isChecked != value)
            {
                m_isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }

    public ILogger Logger => m_logger;

    public Command<long> CallCommand { get; }

    public Command<long> ChatCommand { get; }

    public ICommand LongPressCommand { get; }

    public ICommand SetSelectedCommand { get; }

    public ICommand UnsetSelectedCommand { get; }

    public long UserId => m_user.Id;

    public UserPreviewViewModel UserPreviewViewModel { get; }

    /// <summary>
    /// Runs once: repeated calls after success, and calls after Dispose, return without work.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (IsInitialized || IsDisposed)
            return;

        // Because of ConfigureAwait(false), IsInitialized may be set on a thread other than the
        // caller's.
        await UserPreviewViewModel.InitializeAsync().ConfigureAwait(false);

        IsInitialized = true;
    }

    /// <summary>
    /// Only sets the flag; no resources are released and no callbacks are detached.
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
    }

    public void OpenContextMenu(Point? point)
    {
        m_openContextMenu?.Invoke(this, point);
    }

    /// <summary>
    /// Switching chat mode clears the selection, so the selection buttons hide and the checkbox
    /// follows the new mode.
    /// </summary>
    public void SetChatMode(bool isChatModeEnabled, Command<long>? switchParticipantCommand)
    {
        IsChatModeEnabled = isChatModeEnabled;
        SwitchParticipantCommand = switchParticipantCommand;
        IsSelected = false;
        // IsSelected = false only refreshes buttons when the row was selected, so this call covers
        // a row that was already unselected, where the checkbox still must follow the new chat
        // mode.
        UpdateButtonVisibility();
    }

    private void SetSelected(object? sender)
    {
        IsSelected = true;
    }

    private void UnsetSelected(object? sender)
    {
        IsSelected = false;
    }

    private void OnLongPressCommand(object? obj)
    {
        m_openContextMenu?.Invoke(this, null);
    }

    public override string ToString()
    {
        return $"UserId={m_user.Id}, Name={m_user.Name}";
    }

    /// <summary>
    /// MainCallViewType is read only here, so button visibility reflects the main call's view type
    /// at the last selection or chat-mode change, not later changes.
    /// </summary>
    private void UpdateButtonVisibility()
    {
        // Example: a selected row with view type Common and chat mode off shows the common
        // buttons. Turning chat mode on hides them and shows the checkbox instead.
        IsCommonButtonsVisible = IsSelected && MainCallActionsViewModel.MainCallViewType == MainCallViewType.Common && !IsChatModeEnabled;
        IsAddToCallButtonVisible = IsSelected && MainCallActionsViewModel.MainCallViewType == MainCallViewType.Conference;
        IsCheckboxVisible = IsChatModeEnabled;
        IsTransferToMainCallButtonVisible = IsSelected && MainCallActionsViewModel.MainCallViewType == MainCallViewType.Transfer;
    }
}

/// <summary>
/// Orders rows by user name, with the users looked up fresh from UserService by id instead of read
/// from each row's own user.
/// </summary>
internal class ContactViewModelComparer : IComparer<ContactViewModel>
{
    private readonly UserService m_userService;

    public ContactViewModelComparer(UserService userService)
    {
        m_userService = userService;
    }

    public int Compare(ContactViewModel? x, ContactViewModel? y)
    {
        User? userX = m_userService.GetUser(x!.UserId);
        // A row whose first user is unknown sorts after the other row, and the second row's user
        // is not looked up.
        if (userX == null)
            return 1;

        User? userY = m_userService.GetUser(y!.UserId);
        // A known first user with an unknown second user sorts before it.
        if (userY == null)
            return -1;

        // Uses string.CompareTo, which compares by the current culture.
        return userX.Name.CompareTo(userY.Name);
    }
}
