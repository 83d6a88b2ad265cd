/*
 * Adds a held flag to the photo view model and raises PropertyChanged for IsHeld only when the
 * value actually changes, which UserPhotoWithHeld listens for to show or hide its hold icon; photo
 * loading is inherited unchanged.
 */
using System.ComponentModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Users;

public class UserPhotoWithHeldViewModel : UserPhotoViewModel
{
    private bool m_isHeld;

    public UserPhotoWithHeldViewModel(Jobs jobs, ILogger logger, PhotoService photoService, long userId = 0,
        ParticipantType? participantType = null, bool isExternalUser = false)
        : base(jobs, logger, photoService, userId, participantType, isExternalUser)
    {
    }
    
    public bool IsHeld
    {
        get => m_isHeld;
        set
        {
            if (m_isHeld == value)
                return;

            m_isHeld = value;
            RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IsHeld)));
        }
    }
}
