/*
 * Holds the state for one chat participant row. It wraps a User, exposes its Id as UserId, and
 * keeps four caller-supplied Command<long> instances that the view runs with that Id. It also
 * builds a UserPreviewViewModel for the embedded preview. IsSelected and IsEnabled raise
 * PropertyChanged so the view can show or hide its buttons.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats
{
  public class MobileChatMenuParticipantViewModel : INotifyPropertyChanged
  {
    private readonly ILogger m_logger;
    private readonly User m_user;
    private bool m_isSelected;
    private bool m_isEnabled;

    /// <summary>
    /// The commands come from the caller, so one command instance can serve many participants and
    /// tell them apart by the UserId argument.
    /// </summary>
    public MobileChatMenuParticipantViewModel(User user,
      Command<long> clickedCommand,
      Command<long> startCallCommand,
      Command<long> startChatCommand,
      Command<long> removeFromChatCommand,
      Jobs jobs,
      PhotoService photoService,
      ILogger logger)
    {
      m_user = user;
      m_logger = logger;
      ClickedCommand = clickedCommand;
      StartCallCommand = startCallCommand;
      StartChatCommand = startChatCommand;
      RemoveFromChatCommand = removeFromChatCommand;

      UserPreviewViewModel = new UserPreviewViewModel(jobs, user, m_logger, photoService);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// UserId is computed from the stored User on every read, and it is never announced through
    /// PropertyChanged.
    /// </summary>
    public long UserId => m_user.Id;

    public UserPreviewViewModel UserPreviewViewModel { get; }

    public Command<long> ClickedCommand { get; }

    public Command<long> StartCallCommand { get; }

    public Command<long> StartChatCommand { get; }

    public Command<long> RemoveFromChatCommand { get; }

    public bool IsSelected
    {
      get => m_isSelected;
      set
      {
        // The equality check raises PropertyChanged only on a real change, so bound visibilities
        // are not re-evaluated for repeated sets.
        if (m_isSelected == value)
          return;

        m_isSelected = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
      }
    }
    public bool IsEnabled
    {
      get => m_isEnabled;
      set
      {
        if (m_isEnabled == value)
          return;

        m_isEnabled = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
      }
    }
  }
}
