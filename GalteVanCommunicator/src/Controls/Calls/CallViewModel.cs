/*
 * Wraps one call for display. It builds and owns an avatar view model set to that call, and keeps
 * the click command and the call actions view model that are passed in. Its finish command queues
 * ending the call on the shared job list.
 */
using Microsoft.Extensions.Logging;
using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Calls;

public class CallViewModel : IDisposable
{
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;

    public CallAvatarViewModel CallAvatarViewModel { get; }

    public BaseCall BaseCall { get; }

    public Command<BaseCall> ClickedCommand { get; }

    public ICommand FinishCallCommand { get; }

    public MainCallActionsViewModel MainCallActionsViewModel { get; }

    public CallViewModel(BaseCall baseCall, Command<BaseCall> clickedCommand, Jobs jobs, ILogger logger, 
        MainCallActionsViewModel mainCallActionsViewModel, PhotoService photoService, CallsService callsService)
    {
        BaseCall = baseCall;
        ClickedCommand = clickedCommand;
        m_jobs = jobs;
        m_logger = logger;
        MainCallActionsViewModel = mainCallActionsViewModel;

        // The avatar shares this view model's jobs and logger, and SetCall must run before the
        // avatar shows this call.
        CallAvatarViewModel = new CallAvatarViewModel(jobs, m_logger, photoService, callsService);
        CallAvatarViewModel.SetCall(BaseCall);

        FinishCallCommand = new Command(OnFinishCommand);
    }

    private void OnFinishCommand(object? obj)
    {
        // The task from FinishCallAsync goes to m_jobs under a label rather than being awaited, so
        // the command returns at once.
        m_jobs.Add("FinishCallAsync", BaseCall.FinishCallAsync(true, true));
    }

    public void Dispose()
    {
        // Only the avatar is disposed here; the call, jobs and actions model are passed in and
        // left alone.
        CallAvatarViewModel?.Dispose();
    }
}
