/*
 * Drives a call's avatar area: a main image or photo, extra participant photos with an overflow
 * count, a title, and a status line with an elapsed-time clock. SetCall subscribes to the call's
 * participant and state events. Participant changes post Update to the main thread, which rebuilds
 * the photo list and title and then runs UpdateState. UpdateState and a one-second timer both run
 * InitializeStatus, which sets the status text and type and then picks the main image, so the
 * image choice depends on StatusType being set first. The timer starts when the call turns Active
 * and stops when it turns Finished, and m_isDisposed makes queued handlers return early after
 * Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Users;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.Controls.Calls;

public class CallAvatarViewModel : INotifyPropertyChanged, IDisposable
{
  public CallAvatarViewModel(Jobs jobs, ILogger logger, PhotoService photoService, CallsService callsService)
  {
    m_jobs = jobs;
    m_logger = logger;
    m_photoService = photoService;
    m_callsService = callsService;

    UserPhotoViewModels = [];

    // Created once with zero and null arguments and never replaced, since the property has no
    // setter; UpdateImage reinitializes it when the first participant is user-like.
    FirstUserPhotoViewModel = new UserPhotoWithHeldViewModel(m_jobs, m_logger, m_photoService, 0, null);
  }

  public bool IsRestVisible { get; private set; }

  public int RestCount { get; private set; }

  public ObservableCollection<UserPhotoWithHeldViewModel> UserPhotoViewModels { get; }

  public string Title { get; set; }

  public bool IsUser { get; set; }

  public FileImageSource NoUserImage { get; set; }

  public string StatusMessage { get; set; }

  public StatusType StatusType { get; set; }

  public UserPhotoWithHeldViewModel FirstUserPhotoViewModel { get; }

  public event PropertyChangedEventHandler PropertyChanged;

  /// <summary>
  /// Detaching from the previous call first stops its events from updating this view model after a
  /// switch. A null call is accepted: Update then sees no participants. Update is posted to the
  /// main thread because it changes the bound ObservableCollection.
  /// </summary>
  public void SetCall(BaseCall baseCall)
  {
    if (m_baseCall != null)
    {
      m_baseCall.ParticipantsChanged -= OnCallParticipantsChanged;
      m_baseCall.CallStateChanged -= UpdateState;
    }

    m_baseCall = baseCall;

    if (baseCall != null)
    {
      baseCall.ParticipantsChanged += OnCallParticipantsChanged;
      baseCall.CallStateChanged += UpdateState;
    }

    MainThread.BeginInvokeOnMainThread(Update);
  }

  public void Dispose()
  {
    // Set before unsubscribing so Update calls already queued on the main thread, and later state
    // events, return without work.
    m_isDisposed = true;

    if (m_baseCall != null)
    {
      m_baseCall.ParticipantsChanged -= OnCallParticipantsChanged;
      m_baseCall.CallStateChanged -= UpdateState;
    }

    m_timer?.Dispose();
  }

  private void OnCallParticipantsChanged()
  {
    if (m_isDisposed)
      return;

    MainThread.BeginInvokeOnMainThread(Update);
  }

  /// <summary>
  /// The call argument is ignored; everything reads m_baseCall. Notifications are raised outside
  /// the try, so the view refreshes even when status processing throws.
  /// </summary>
  private void UpdateState(BaseCall call)
  {
    if (m_isDisposed)
      return;

    try
    {
      InitializeStatus();

      // The null check on m_timer keeps one timer even if Active is reported repeatedly. With due
      // time 0 and period 1000 ms, OnTimer fires at once and then every second; until that first
      // tick the status reads "00:00".
      if (m_baseCall?.State == CallState.Active &&
          m_timer == null &&
          !m_isDisposed)
      {
        m_timer = new Timer(OnTimer, null, 0, 1000);

        StatusMessage = "00:00";
        StatusType = StatusType.Comment;
      }
      else if (m_baseCall?.State == CallState.Finished && m_timer != null)
      {
        m_timer?.Dispose();
        m_timer = null;
      }
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, $"Call {m_baseCall?.CallInfo}: " +
        $"Error processing call state changed {nameof(CallAvatarViewModel)}: {ex.Message}");
    }

    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusMessage)));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusType)));

    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUser)));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoUserImage)));
  }

  /// <summary>
  /// States other than Dialing, Active and Finished leave StatusMessage and StatusType unchanged;
  /// only the image step runs.
  /// </summary>
  private void InitializeStatus()
  {
    try
    {
      if (m_baseCall?.State == CallState.Dialing)
      {
        StatusMessage = "Dialing...";
        StatusType = StatusType.Comment;
      }
      else if (m_baseCall?.State == CallState.Active)
      {
        // Elapsed time since activation, e.g. 75 seconds formats as "01:15" and 1 h 2 min 3 s as
        // "01:02:03", since the hour field appears only once Hours is above zero.
        TimeSpan time = DateTime.Now - (m_baseCall.ActivatedAt);
        string timeString = time.ToString(time.Hours > 0 ? @"hh\:mm\:ss" : @"mm\:ss");

        // The flags are checked in this order, so Connecting hides the clock even when the call is
        // also held or transferring.
        if (m_baseCall?.IsConnecting == true)
          StatusMessage = "Connecting...";
        else if (m_baseCall?.IsTransferring == true)
          StatusMessage = "Transferring: " + timeString;
        else if (m_baseCall?.IsHeld == true)
          StatusMessage = "Hold (" + timeString + ")";
        else if (m_baseCall?.IsParticipantsHeld == true)
          StatusMessage = "Hold out (" + timeString + ")";
        else
          StatusMessage = timeString;

        StatusType = StatusType.Comment;
      }
      else if (m_baseCall?.State == CallState.Finished)
      {
        StatusType = StatusType.Message;

        // "Closing..." is shown while the server has not yet reported a close result.
        if (m_baseCall?.CloseServerResult != null)
          StatusMessage = GetStatusMessage(m_baseCall.CloseServerResult.Value);
        else
          StatusMessage = "Closing...";

        // Audio and general errors override the close-result text, with the audio error checked
        // first.
        if (m_baseCall?.HasAudioError == true)
        {
          StatusType = StatusType.Error;
          StatusMessage = "Check audio devices";
        }
        else if (m_baseCall?.HasError == true)
        {
          StatusType = StatusType.Error;
          StatusMessage = "Error";
        }
      }

      UpdateImage();
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, $"Call {m_baseCall?.CallInfo}: " +
        $"Error initializing status in {nameof(CallAvatarViewModel)}: {ex.Message}");
    }
  }

  /// <summary>
  /// System.Threading.Timer invokes this on a thread-pool thread, and the notifications are raised
  /// there without posting to the main thread.
  /// </summary>
  private void OnTimer(object state)
  {
    try
    {
      InitializeStatus();
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, $"Call {m_baseCall?.CallInfo}: " +
        $"Error processing on timer in {nameof(CallAvatarViewModel)}: {ex.Message}");
    }

    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusMessage)));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusType)));

    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUser)));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoUserImage)));
  }

  /// <summary>
  /// Participant 0 is not given a slot: slot i-1 shows participant i, and the initiator is drawn
  /// into the main image.
  /// </summary>
  private void Update()
  {
    if (m_isDisposed)
      return;

    try
    {
      var participants = m_baseCall?.GetParticipants() ?? [];
      Title = m_callsService.GetTitle(m_baseCall);

      var initiator = m_baseCall?.GetInitiator();
      if (initiator != null)
        UpdateImage(initiator);

      // Stops at index MAX_PHOTOS_COUNT - 1, so at most five participant slots are filled.
      for (int index = 1; index < participants.Length; ++index)
      {
        if (index >= MAX_PHOTOS_COUNT)
          break;

        if (UserPhotoViewModels.Count <= index - 1)
        {
          var photoViewModel = new UserPhotoWithHeldViewModel(m_jobs, m_logger, m_photoService, 0, null);
          UserPhotoViewModels.Add(photoViewModel);
        }

        var userPhotoViewModel = UserPhotoViewModels[index - 1];

        // Photo loading starts only when the slot's participant id or type changes, so repeated
        // updates do not reload the same photo; the task is handed to m_jobs.
        if (!(userPhotoViewModel.ParticipantId == participants[index].ParticipantId &&
          userPhotoViewModel.ParticipantType == participants[index].Type))
        {
          m_jobs.Add("userPhotoViewModel.InitializeAsync", userPhotoViewModel.InitializeAsync(
            participants[index].ParticipantId,
            participants[index].Type));
        }

        // Shown as held only for accepted non-recorder participants whose audio is off.
        userPhotoViewModel.IsHeld = participants[index].Type != ParticipantType.Recorder &&
          participants[index].IsAccepted &&
          participants[index].IsAudioOff;
      }

      // Drops slots past the last participant, e.g. with 3 participants only 2 slots remain; with
      // none, all are removed.
      while (UserPhotoViewModels.Count > Math.Max(participants.Length - 1, 0))
        UserPhotoViewModels.RemoveAt(UserPhotoViewModels.Count - 1);

      // With 9 participants the loop fills 5 slots, RestCount becomes 3, and a blank sixth slot is
      // appended; on later updates the count is already 6, so no further slot is added.
      if (participants.Length > MAX_PHOTOS_COUNT)
      {
        RestCount = participants.Length - MAX_PHOTOS_COUNT;
        IsRestVisible = true;

        if (UserPhotoViewModels.Count < 6)
          UserPhotoViewModels.Add(new UserPhotoWithHeldViewModel(m_jobs, m_logger, m_photoService, 0, null));
      }
      else
      {
        IsRestVisible = false;
        RestCount = 0;
      }

      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRestVisible)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RestCount)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserPhotoViewModels)));

      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusMessage)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusType)));

      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUser)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoUserImage)));
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, $"Error updating users: " + ex.Message);
    }

    // Runs outside the try so the status and image refresh even if the participant update failed.
    UpdateState(m_baseCall);
  }

  /// <summary>
  /// Prefers the first participant of type User; otherwise the first in list order, because LINQ
  /// ordering is stable. With no participants it passes null.
  /// </summary>
  private void UpdateImage()
  {
    try
    {
      var firstParticipant = (m_baseCall?.GetParticipants() ?? [])
        .OrderByDescending(p => p.Type == ParticipantType.User)
        .FirstOrDefault();

      UpdateImage(firstParticipant);
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, $"Error updating image: " + ex.Message);
    }
  }

  /// <summary>
  /// Precedence is error status, then finished-call result, then participant type. Close results
  /// without a case here (such as Offline or ConnectionClose) keep the previous image. IsUser is
  /// only set true in the user branch and cleared through SetNoUserImage.
  /// </summary>
  private void UpdateImage(CallParticipant firstParticipant)
  {
    try
    {
      if (StatusType == StatusType.Error)
      {
        SetNoUserImage("call_error.svg");
      }
      else if (StatusType == StatusType.Message)
      {
        switch (m_baseCall?.CloseServerResult)
        {
          case EnTelephonyCloseResult.Timeout:
            SetNoUserImage("call_timeout.svg");
            break;
          case EnTelephonyCloseResult.Transferred:
            SetNoUserImage("call_transferred.svg");
            break;
          case EnTelephonyCloseResult.Busy:
          case EnTelephonyCloseResult.OutboundLimit:
            SetNoUserImage("call_busy.svg");
            break;
          case EnTelephonyCloseResult.Cancel:
          case EnTelephonyCloseResult.Decline:
            SetNoUserImage("call_cancelled.svg");
            break;
          case EnTelephonyCloseResult.NotAble:
          case EnTelephonyCloseResult.NotFound:
          case EnTelephonyCloseResult.Error:
            SetNoUserImage("call_error.svg");
            break;
          case EnTelephonyCloseResult.Voicemail:
            SetNoUserImage("call_record.svg");
            break;
        }
      }
      else if (firstParticipant?.Type == ParticipantType.Player ||
               firstParticipant?.Type == ParticipantType.Recorder)
      {
        SetNoUserImage("call_record.svg");
      }
      else if (firstParticipant?.Type == ParticipantType.Receptionist)
      {
        SetNoUserImage("call_support.svg");
      }
      else if (firstParticipant?.Type == ParticipantType.User ||
               firstParticipant?.Type == ParticipantType.Extended ||
               firstParticipant?.Type == ParticipantType.Unknown)
      {
        // Reached on every status refresh, so while an Active call shows a user the timer requests
        // this initialization once per second.
        m_jobs.Add("FirstUserPhotoViewModel.InitializeAsync", FirstUserPhotoViewModel.InitializeAsync(
          /*UserId*/firstParticipant?.ParticipantId ?? 0,
          firstParticipant?.Type));

        IsUser = true;
      }

      // Held only applies when a user photo is shown and the participant has accepted with audio
      // off.
      FirstUserPhotoViewModel.IsHeld = IsUser &&
        firstParticipant?.IsAccepted == true &&
        firstParticipant.IsAudioOff;
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, $"Error updating image: " + ex.Message);
    }
  }

  /// <summary>
  /// Close results without an entry map to an empty string.
  /// </summary>
  private string GetStatusMessage(EnTelephonyCloseResult closeResult)
  {
    return closeResult switch
    {
      EnTelephonyCloseResult.Busy => "Busy",
      EnTelephonyCloseResult.Cancel => "Call canceled",
      EnTelephonyCloseResult.Decline => "Decline",
      EnTelephonyCloseResult.Error => "Error",
      EnTelephonyCloseResult.NotAble => "Cannot accept call",
      EnTelephonyCloseResult.NotFound => "No subscriber or provider",
      EnTelephonyCloseResult.Offline => "Offline",
      EnTelephonyCloseResult.OutboundLimit => "All lines busy",
      EnTelephonyCloseResult.Timeout => "Call timeout",
      EnTelephonyCloseResult.Transferred => "Transferred",
      EnTelephonyCloseResult.Voicemail => "Voice mail",
      EnTelephonyCloseResult.ConnectionClose => "Connection closed",
      _ => "",
    };
  }

  /// <summary>
  /// A new FileImageSource is built only when the file name changes, so repeated refreshes keep the
  /// same object. IsUser is always cleared; callers raise the notifications.
  /// </summary>
  private void SetNoUserImage(string fileName)
  {
    if (NoUserImage == null || NoUserImage.File != fileName)
    {
      NoUserImage = new FileImageSource
      {
        File = fileName
      };
    }

    IsUser = false;
  }

  /// <summary>
  /// Null until SetCall is given a call; most reads use null-conditional access for that reason.
  /// </summary>
  private BaseCall? m_baseCall;
  private readonly Jobs m_jobs;
  private readonly ILogger m_logger;
  private readonly PhotoService m_photoService;
  private readonly CallsService m_callsService;
  private bool m_isDisposed;
  private Timer? m_timer;
  /// <summary>
  /// Counts participant 0 too: up to five participant slots plus one blank slot when there are more
  /// participants than this.
  /// </summary>
  private const int MAX_PHOTOS_COUNT = 6;
}
