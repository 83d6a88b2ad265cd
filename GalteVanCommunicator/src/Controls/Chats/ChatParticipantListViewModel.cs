/*
 * Keeps the observable list of participant view models for a chat in step with a set of user ids.
 * SetUsers records the author and the ids, then posts the rebuild to the main thread, where a view
 * model is built for each id from UserService data, merged into ParticipantViewModels by UserId,
 * and initialized in the background through Jobs.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatParticipantListViewModel
{
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    private readonly PhotoService m_photoService;
    private readonly UserService m_userService;
    /// <summary>
    /// Read only when the posted update runs, so if SetUsers is called twice before that, both
    /// queued updates use the latest ids.
    /// </summary>
    private long[] m_userIdsToUpdate;
    private long m_authorId;

    public ChatParticipantListViewModel(Jobs jobs,
                                        ILogger<ChatParticipantListViewModel> logger,
                                        PhotoService photoService,
                                        UserService userService)
    {
        m_jobs = jobs;
        m_logger = logger;
        m_photoService = photoService;
        m_userService = userService;

        ParticipantViewModels = new ObservableCollection<ChatParticipantViewModel>();
    }

    public ObservableCollection<ChatParticipantViewModel> ParticipantViewModels { get; }

    /// <summary>
    /// Handed to each participant when it is built, so it must be set before the queued update runs
    /// for participants to get it.
    /// </summary>
    public Command<long> RemoveCommand { get; set; }

    public void SetUsers(long authorId, IEnumerable<long> userIds)
    {
        m_authorId = authorId;
        m_userIdsToUpdate = userIds.ToArray();
        MainThread.BeginInvokeOnMainThread(UpdateParticipantsOnMainThread);
    }

    private void UpdateParticipantsOnMainThread()
    {
        var currentViewModels = m_userIdsToUpdate
            .Select(u => GetParticipantViewModel(u))
            .ToArray();

        ParticipantViewModels.Update(currentViewModels, u => u.UserId);

        // Only those freshly built view models that the collection reports as containing after the
        // merge get initialized; all their InitializeAsync calls are combined into one task handed
        // to Jobs.
        var viewModelsToUpdate = currentViewModels.Where(u => ParticipantViewModels.Contains(u)).ToArray();

        m_jobs.Add($"{nameof(viewModelsToUpdate)}.{nameof(ChatParticipantViewModel.InitializeAsync)}",
                   Task.WhenAll(viewModelsToUpdate.Select(v => v.InitializeAsync())));
    }

    private ChatParticipantViewModel GetParticipantViewModel(long userId)
    {
        var isAuthor = userId == m_authorId;
        var user = m_userService.GetUser(userId);

        // An id UserService cannot resolve still gets a view model, named "Unknown" with type User
        // and the requested id.
        if (user is null)
        {
            return new ChatParticipantViewModel(m_jobs,
                                                userId,
                                                "Unknown",
                                                isAuthor,
                                                RemoveCommand,
                                                UserType.User,
                                                m_logger,
                                                m_photoService);
        }

        return new ChatParticipantViewModel(m_jobs,
                                            user.Id,
                                            user.Name,
                                            isAuthor,
                                            RemoveCommand,
                                            user.Type,
                                            m_logger,
                                            m_photoService);
    }
}
