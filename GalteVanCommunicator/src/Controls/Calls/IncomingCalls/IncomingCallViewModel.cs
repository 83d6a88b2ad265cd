/*
 * Backs an incoming-call display by wrapping one IncomingCall, building a CallAvatarViewModel tied
 * to that call and exposing accept and finish commands. Each command starts the call's async
 * operation and hands the task to the shared Jobs collection under a name rather than awaiting it,
 * so the handler returns at once. IsNotFirst is a view flag announced through PropertyChanged.
 * Dispose releases the avatar view model and logs any failure instead of rethrowing it.
 */
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using Command = Microsoft.Maui.Controls.Command;

namespace GalteVan.Communicator.Controls.Calls.IncomingCalls;

public class IncomingCallViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IncomingCall m_incomingCall;
    private readonly Jobs m_jobs;
    private readonly ILogger m_logger;
    private bool m_isNotFirst;

    public IncomingCallViewModel(IncomingCall incomingCall, Jobs jobs, ILogger logger, PhotoService photoService, CallsService callsService, UserService userService)
    {
        m_incomingCall = incomingCall;
        m_jobs = jobs;
        m_logger = logger;

        // The avatar view model shares this model's Jobs and logger, and SetCall then points it at
        // this same call.
        CallAvatarViewModel = new CallAvatarViewModel(jobs, m_logger, photoService, callsService);
        CallAvatarViewModel.SetCall(incomingCall);
        AcceptCallCommand = new Command(OnAcceptCommand);
        FinishCallCommand = new Command(OnFinishCommand);
    }

    public bool IsNotFirst
    {
        get => m_isNotFirst;
        set
        {
            // PropertyChanged is raised only on a real change, so assigning the same value twice
            // notifies once.
            if (m_isNotFirst != value)
            {
                m_isNotFirst = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotFirst)));
            }
        }
    }

    public CallAvatarViewModel CallAvatarViewModel { get; }

    public ICommand AcceptCallCommand { get; }

    public ICommand FinishCallCommand { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    public void Dispose()
    {
        try
        {
            CallAvatarViewModel.Dispose();
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so a failing avatar dispose does not
            // propagate to the caller.
            m_logger?.LogError(ex, "Error disposing IncomingCallView: " + ex.Message, Array.Empty<object>());
        }
    }

    private void OnAcceptCommand(object obj)
    {
        m_logger?.LogDebug("{0}: Incoming call AcceptCommand invoked", m_incomingCall?.CallInfo);
        // The accept task is started here and tracked by Jobs under "AcceptCallAsync" instead of
        // being awaited.
        m_jobs.Add("AcceptCallAsync", m_incomingCall.AcceptCallAsync());
    }

    private void OnFinishCommand(object obj)
    {
        m_logger?.LogDebug("{0}: Incoming call FinishCommand invoked", m_incomingCall?.CallInfo);
        // Finishing follows the same start-and-track pattern, with both FinishCallAsync arguments
        // set to true.
        m_jobs.Add("FinishCallAsync", m_incomingCall.FinishCallAsync(true, true));
    }
}
