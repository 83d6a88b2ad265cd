/*
 * Shows a short preview of one user. The constructor copies the user's name, work state, status
 * message, position and work-state end date, creates a photo view-model and computes the first
 * DisplayStatus. InitializeAsync must be called afterwards to load the photo for the stored user
 * id. DisplayStatus comes from a fixed order of precedence: position when selected, then a dated
 * absence text, then the status message, and finally position. SetStatusMessage is the only shown
 * way to change an input and have the text recomputed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Users;

public class UserPreviewViewModel : INotifyPropertyChanged
{
    private readonly ILogger m_logger;
    private readonly long m_userId;
    private string m_name;
    private bool m_isOnline;
    private string m_displayStatus;
    private string m_statusMessage;
    private string m_position;
    private DateTime m_workStateEnd;

    /// <summary>
    /// Values are taken from the user once, so later changes to that User object are not reflected
    /// here.
    /// </summary>
    public UserPreviewViewModel(Jobs jobs, User user, ILogger logger, PhotoService photoService)
    {
        m_logger = logger;
        m_userId = user.Id;
        m_statusMessage = user.StatusMessage;
        m_position = user.Position;
        m_workStateEnd = user.WorkStateEnd;
        Name = user.Name;
        WorkState = user.WorkState;
        UserPhotoViewModel = new UserPhotoViewModel(jobs, m_logger, photoService);
        UpdateDisplayStatus();
    }

    /// <summary>
    /// Nothing runs after the await, so leaving the captured context with ConfigureAwait(false)
    /// does not affect any later property updates.
    /// </summary>
    public async Task InitializeAsync()
    {
        await UserPhotoViewModel.InitializeAsync(m_userId).ConfigureAwait(false);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public UserPhotoViewModel UserPhotoViewModel { get; }

    public string Name
    {
        get => m_name;
        // Unlike the other setters, this raises PropertyChanged on every assignment, even when the
        // name is unchanged.
        internal set
        {
            m_name = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        }
    }

    public bool IsOnline
    {
        get => m_isOnline;
        set
        {
            if (m_isOnline != value)
            {
                m_isOnline = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOnline)));
            }
        }
    }

    public WorkState WorkState { get; private init; }

    /// <summary>
    /// WorkState can only be set by the initializer, so this value never changes after construction
    /// and never needs a change notification.
    /// </summary>
    public bool IsWorkStateIconVisible => WorkState is WorkState.Vacation or WorkState.BusinessTrip or WorkState.Ill;

    public string DisplayStatus
    {
        get => m_displayStatus;
        internal set
        {
            if (m_displayStatus != value)
            {
                m_displayStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayStatus)));
            }
        }
    }

    /// <summary>
    /// For example, with WorkState set to Ill and a non-empty status message, the text is "Ill till
    /// " followed by the end date formatted as dd.MM.yyyy, and the status message is ignored. A
    /// null or empty message falls through to the position.
    /// </summary>
    public void UpdateDisplayStatus(bool isSelected = false)
    {
        if (isSelected)
        {
            DisplayStatus = m_position;
            return;
        }

        if (WorkState == WorkState.Vacation)
        {
            DisplayStatus = $"Vacation till {m_workStateEnd:dd.MM.yyyy}";
            return;
        }

        if (WorkState == WorkState.BusinessTrip)
        {
            DisplayStatus = $"Business trip till {m_workStateEnd:dd.MM.yyyy}";
            return;
        }

        if (WorkState == WorkState.Ill)
        {
            DisplayStatus = $"Ill till {m_workStateEnd:dd.MM.yyyy}";
            return;
        }

        if (!string.IsNullOrEmpty(m_statusMessage))
        {
            DisplayStatus = m_statusMessage;
            return;
        }

        DisplayStatus = m_position;
    }

    /// <summary>
    /// The text is recomputed with the default isSelected of false, so a preview that was showing
    /// its position as selected switches to its status-based text.
    /// </summary>
    public void SetStatusMessage(string statusMessage)
    {
        if (m_statusMessage != statusMessage)
        {
            m_statusMessage = statusMessage;
            UpdateDisplayStatus();
        }
    }
}
