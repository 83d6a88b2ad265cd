/*
 * Holds the ImageSource that a UserPhoto binds to and picks it from the participant id,
 * participant type and external flag. InitializeAsync merges its optional arguments with the
 * values given to the constructor, returns early when an earlier call already applied the same
 * values, and otherwise runs UpdateImageAsync; ReloadAsync runs that load again unchanged. The
 * load shows a fixed icon for unknown participants or external users without an id, else tries the
 * cached photo, then a download, then a placeholder. A version counter lets only the newest load
 * set the picture.
 */
using System.ComponentModel;
using System.IO;
using System.Threading;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Users;

public class UserPhotoViewModel : INotifyPropertyChanged
{
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    private readonly PhotoService m_photoService;
    private ImageSource m_imageSource;
    private long m_userId;
    private ParticipantType? m_participantType;
    private bool m_isExternalUser;
    private bool m_isInitialized;
    /// <summary>
    /// Raised once per load; a load that finds a different value after an await has been superseded
    /// and stops without touching ImageSource.
    /// </summary>
    private int m_loadVersion;

    public event PropertyChangedEventHandler PropertyChanged;

    public UserPhotoViewModel(Jobs jobs, ILogger logger, PhotoService photoService, long userId = 0,
        ParticipantType? participantType = null, bool isExternalUser = false)
    {
        m_jobs = jobs;
        m_logger = logger;
        m_userId = userId;
        m_photoService = photoService;
        m_participantType = participantType;
        m_isExternalUser = isExternalUser;
    }

    public ImageSource ImageSource
    {
        get => m_imageSource;
        set
        {
            // Setting the same value raises no PropertyChanged, so the bound UserPhoto does not
            // requeue an update.
            if (m_imageSource == value)
                return;

            m_imageSource = value;
            RaisePropertyChanged(new PropertyChangedEventArgs(nameof(ImageSource)));
        }
    }

    public long ParticipantId => m_userId;

    public ParticipantType? ParticipantType => m_participantType;

    public async Task InitializeAsync(long userId = 0, ParticipantType? participantType = null, bool? isExternalUser = null)
    {
        try
        {
            long effectiveUserId;
            // A null argument keeps the stored type, just as a userId of 0 or less keeps the
            // stored id below.
            ParticipantType? effectiveParticipantType = participantType ?? m_participantType;
            
            // Unknown forces id 0 to match the stored m_userId, which the same rule sets to 0
            // further down. Example: constructed with id 5, then InitializeAsync() twice: the
            // first call loads with id 5, the second finds identical values and returns.
            if (effectiveParticipantType == BusinessLogic.Models.Calls.ParticipantType.Unknown)
                effectiveUserId = 0;
            else
                effectiveUserId = userId > 0 ? userId : m_userId;

            // Check if already initialized with these exact values
            if (m_isInitialized && effectiveUserId == m_userId &&
                (participantType == null || participantType == m_participantType) &&
                (isExternalUser == null || isExternalUser == m_isExternalUser))
            {
                return;
            }
            
            // Set before the await, so a second call with the same values during a slow load
            // returns early instead of starting another load.
            m_isInitialized = true;
            
            if (participantType != null)
                m_participantType = participantType;

            if (isExternalUser != null)
                m_isExternalUser = isExternalUser.Value;
            
            if (m_participantType == BusinessLogic.Models.Calls.ParticipantType.Unknown)
                m_userId = 0;
            else if (userId > 0)
                m_userId = userId;

            // The continuation and the ImageSource setter can run off the main thread; UserPhoto
            // dispatches its side to the main thread.
            await UpdateImageAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the caller's task completes normally and ImageSource
            // keeps its last value.
            m_logger?.LogError(ex, $"Error initializing UserPhotoViewModel: {ex.Message}");
        }
    }

    /// <summary>Loads the photo again, for a user whose photo changed.</summary>
    public Task ReloadAsync() => UpdateImageAsync();

    private async Task UpdateImageAsync()
    {
        // Atomic increment: if load A takes version 1 and load B takes 2 while A awaits the cache,
        // A then reads 2, returns, and cannot overwrite B's picture.
        int version = Interlocked.Increment(ref m_loadVersion);
        // Copied so both service calls use the id as it was when this load began.
        long userId = m_userId;
        if (m_participantType == BusinessLogic.Models.Calls.ParticipantType.Unknown)
        {
            // Unknown participant type - just display external user icon
            SetImageSource(ImageSource.FromFile("call_external.svg"));
        }
        else
        {
            // Known user - try to load photo
            if (userId > 0)
            {
                // Try to load from cache first
                byte[] photoData = await m_photoService.GetCachedUserPhotoAsync(userId)
                    .ConfigureAwait(continueOnCapturedContext: false);
                if (version != Volatile.Read(ref m_loadVersion))
                    return;
                
                // If no cached photo, download it
                if (photoData == null)
                {
                    // The placeholder appears while the download runs, so a previous user's
                    // picture does not stay on screen.
                    SetNoProfilePhoto();
                    
                    photoData = await m_photoService.DownloadUserPhotoAsync(userId)
                        .ConfigureAwait(continueOnCapturedContext: false);
                    if (version != Volatile.Read(ref m_loadVersion))
                        return;
                }

                // The factory builds a new read-only MemoryStream on each call, so the same bytes
                // can be read more than once.
                if (photoData != null)
                    SetImageSource(ImageSource.FromStream(_ => Task.FromResult<Stream>(new MemoryStream(photoData, false))));
                else
                    SetNoProfilePhoto();
            }
            else
            {
                // If we know that this is an external user but we don't know the ID
                if (m_isExternalUser)
                {
                    // Display external user icon
                    SetImageSource(ImageSource.FromFile("external_user.svg"));

                    return;
                }

                SetNoProfilePhoto();
            }
        }
    }

    /// <summary>
    /// Protected so subclasses such as UserPhotoWithHeldViewModel raise their own property changes
    /// through it.
    /// </summary>
    protected void RaisePropertyChanged(PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
    }

    private void SetNoProfilePhoto()
    {
        // Skipping when the placeholder is already set avoids a second change event when a failed
        // download follows the placeholder shown before it.
        if (ImageSource is FileImageSource { File: "no_profile_photo.svg" })
            return;

        SetImageSource(ImageSource.FromFile("no_profile_photo.svg"));
    }

    private void SetImageSource(ImageSource imageSource)
    {
        ImageSource = imageSource;
    }
}
