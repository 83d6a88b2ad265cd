/*
 * View model for the main call's action panel: adding a participant, transferring, joining another
 * call, and previewing the chosen transfer target. MainCallViewType holds the current action mode
 * and is reset to None whenever CallsService reports MainCallChanged. Action commands call the
 * matching method on CallsService.MainCall and hand the resulting task to Jobs. Selection commands
 * toggle two visibility flags and reinitialize one shared UserPhotoViewModel, either for a
 * participant or with no arguments. Dispose removes the MainCallChanged subscription taken in the
 * constructor.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Calls;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

public class MainCallActionsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CallsService m_callsService;
    private readonly ILogger m_logger;
    private readonly Jobs m_jobs;

    /// <summary>
    /// After any selection command, at most one of these two flags is true; both are false when
    /// nothing is selected.
    /// </summary>
    private bool m_isUserPhotoVisible;
    private bool m_isNoUserImgageVisible;

    public MainCallActionsViewModel(CallsService callsService,
        Jobs jobs,
        PhotoService photoService,
        ILogger<MainCallActionsViewModel> logger)
    {
        m_callsService = callsService;
        m_jobs = jobs;
        m_logger = logger;


        MainCallViewType = MainCallViewType.None;
        // One UserPhotoViewModel is reused for every selected call or contact and reinitialized on
        // each selection.
        UserPhotoViewModel = new UserPhotoViewModel(m_jobs, m_logger, photoService);
        AddToMainCallCommand = new Command<long>(OnAddToMainCallCommand);
        TransferMainCallCommand = new Command<long>(OnTransferMainCallToCommand);
        SwitchMainCallActionModeCommand = new Command<MainCallViewType>(OnSwitchMainCallActionModeCommand);
        SetSelectedCallForTransferCommand = new Command<CallAvatarViewModel>(OnSetSelectedCallForTransferCommand);
        UnsetSelectedCallForTransferCommand = new Command(OnUnsetSelectedCallForTransferCommand);
        SetSelectedContactForTransferCommand = new Command<UserPhotoViewModel>(OnSelectedContactForTransferCommand);
        UnsetSelectedContactForTransferCommand = new Command(OnUnsetSelectedContactForTransferCommand);
        TransferMainCallToAnotherCallCommand = new Command<long>(OnTransferMainCallToAnotherCallCommand);
        // Holds this instance from CallsService until Dispose is called.
        m_callsService.MainCallChanged += OnMainCallChanged;
    }

    public event Action<MainCallViewType>? MainCallViewTypeChanged;

    public Command<MainCallViewType> SwitchMainCallActionModeCommand { get; }

    /// <summary>
    /// The setter raises no change notification; only OnSwitchMainCallActionModeCommand notifies
    /// the UI.
    /// </summary>
    public MainCallViewType MainCallViewType { get; set; }

    /// <summary>
    /// Derived from MainCallViewType and announced together with it in
    /// OnSwitchMainCallActionModeCommand.
    /// </summary>
    public bool ConferenceOrTransfer =>
        MainCallViewType == MainCallViewType.Conference || MainCallViewType == MainCallViewType.Transfer;

    /// <summary>
    /// Change notification for this property is raised only when a non-user call is selected.
    /// </summary>
    public ImageSource? NoUserImage { get; private set; }

    public UserPhotoViewModel UserPhotoViewModel { get; }

    public bool IsUserPhotoVisible
    {
        get => m_isUserPhotoVisible;
        set
        {
            // PropertyChanged is raised only when the value actually changes, so repeated
            // assignments of the same value are silent.
            if (m_isUserPhotoVisible != value)
            {
                m_isUserPhotoVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUserPhotoVisible)));
            }
        }
    }

    public bool IsNoUserImgeVisible
    {
        get => m_isNoUserImgageVisible;
        set
        {
            if (m_isNoUserImgageVisible != value)
            {
                m_isNoUserImgageVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNoUserImgeVisible)));
            }
        }
    }

    public Command<long> AddToMainCallCommand { get; }

    public Command<long> TransferMainCallCommand { get; }

    public Command<long> TransferMainCallToAnotherCallCommand { get; }

    public Command<CallAvatarViewModel> SetSelectedCallForTransferCommand { get; }

    public Command UnsetSelectedCallForTransferCommand { get; }

    public Command<UserPhotoViewModel> SetSelectedContactForTransferCommand { get; }

    public Command UnsetSelectedContactForTransferCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose()
    {
        m_callsService.MainCallChanged -= OnMainCallChanged;
    }

    /// <summary>
    /// The event and both notifications fire even when the mode does not change, so choosing the
    /// same mode again still informs listeners. callInfo is read before the try block and used only
    /// in the log message.
    /// </summary>
    private void OnSwitchMainCallActionModeCommand(MainCallViewType mainCallActionMode)
    {
        CallInfo? callInfo = m_callsService.MainCall?.CallInfo;
        try
        {
            if (MainCallViewType != mainCallActionMode)
                MainCallViewType = mainCallActionMode;

            MainCallViewTypeChanged?.Invoke(MainCallViewType);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MainCallViewType)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConferenceOrTransfer)));
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{callInfo}: Failed on switch main call action mode command in main call actions view model");
        }
    }

    private void OnAddToMainCallCommand(long participantId)
    {
        // With no main call, the null-conditional produces a null task, which is what Jobs.Add
        // receives.
        m_jobs.Add("InviteParticipantAsync", m_callsService.MainCall?.InviteParticipantAsync(participantId));
    }

    private void OnTransferMainCallToCommand(long participantId)
    {
        m_jobs.Add("MainCall.TransferAsync", m_callsService.MainCall?.TransferAsync(participantId));
    }
    private void OnTransferMainCallToAnotherCallCommand(long targetCallId)
    {
        // targetCallId is passed to JoinAsync together with true.
        m_jobs.Add("InviteParticipantAsync", m_callsService.MainCall?.JoinAsync(targetCallId, true));
    }

    private void OnMainCallChanged()
    {
        // Any change of the main call drops the panel back to None through the same path, so
        // listeners are notified as for a user choice.
        OnSwitchMainCallActionModeCommand(MainCallViewType.None);
    }

    private void OnSetSelectedCallForTransferCommand(CallAvatarViewModel callAvatarViewModel)
    {
        try
        {
            // For a user avatar, the photo comes from its first UserPhotoViewModel, which is
            // asserted non-null. A null there throws, and the catch below logs it.
            if (callAvatarViewModel.IsUser)
            {
                IsNoUserImgeVisible = false;
                IsUserPhotoVisible = true;
                NoUserImage = null;
                m_jobs.Add(nameof(MainCallActionsViewModel) + "." + nameof(OnSetSelectedCallForTransferCommand), UserPhotoViewModel.InitializeAsync(callAvatarViewModel.FirstUserPhotoViewModel!.ParticipantId, callAvatarViewModel.FirstUserPhotoViewModel.ParticipantType));
            }
            else
            {
                // For a non-user call, the avatar's own image is shown and the shared photo view
                // model is reset with no participant.
                IsNoUserImgeVisible = true;
                IsUserPhotoVisible = false;
                NoUserImage = callAvatarViewModel.NoUserImage;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoUserImage)));
                m_jobs.Add(nameof(MainCallActionsViewModel) + "." + nameof(OnSetSelectedCallForTransferCommand), UserPhotoViewModel.InitializeAsync());
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callsService.MainCall?.CallInfo}: Error setting selected call for transfer: {ex.Message}");
        }
    }
    private void OnUnsetSelectedCallForTransferCommand()
    {
        try
        {
            // Unselecting hides both the photo and the fallback image and resets the shared photo
            // view model.
            IsNoUserImgeVisible = false;
            IsUserPhotoVisible = false;
            NoUserImage = null;
            m_jobs.Add(nameof(MainCallActionsViewModel) + "." + nameof(OnSetSelectedCallForTransferCommand), UserPhotoViewModel.InitializeAsync());
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callsService.MainCall?.CallInfo}: Error unsetting selected call for transfer: {ex.Message}");
        }
    }
    private void OnSelectedContactForTransferCommand(UserPhotoViewModel userPhotoViewModel)
    {
        try
        {
            IsNoUserImgeVisible = false;
            IsUserPhotoVisible = true;
            NoUserImage = null;
            // The photo is reloaded only when the participant id or type differs from the current
            // one, so selecting the same contact twice does not load it again.
            if (UserPhotoViewModel.ParticipantId != userPhotoViewModel.ParticipantId || UserPhotoViewModel.ParticipantType != userPhotoViewModel.ParticipantType)
                m_jobs.Add(nameof(MainCallActionsViewModel) + "." + nameof(OnSelectedContactForTransferCommand), UserPhotoViewModel.InitializeAsync(userPhotoViewModel?.ParticipantId ?? 0, userPhotoViewModel?.ParticipantType));
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callsService.MainCall?.CallInfo}: Error setting selected contact for transfer: {ex.Message}");
        }
    }
    private void OnUnsetSelectedContactForTransferCommand()
    {
        try
        {
            // Unlike OnUnsetSelectedCallForTransferCommand it clears the contact selection, but
            // the steps are the same.
            IsNoUserImgeVisible = false;
            IsUserPhotoVisible = false;
            NoUserImage = null;
            m_jobs.Add(nameof(MainCallActionsViewModel) + "." + nameof(OnSetSelectedCallForTransferCommand), UserPhotoViewModel.InitializeAsync());
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callsService.MainCall?.CallInfo}: Error unsetting selected contact for transfer: {ex.Message}");
        }
    }
}
