/*
 * Tracks one call recording through the states NotStarted, Active, Paused and Finished, and owns
 * the file writer it opens. StartAsync opens the target file, PauseAsync and ResumeAsync only
 * switch State between Active and Paused, and FinishAsync closes the writer through Dispose. Each
 * method completes synchronously, logs failures instead of throwing, and reports through its bool
 * whether the transition was taken.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Calls;

namespace GalteVan.Communicator.BusinessLogic.Services.CallRecorders;

public class CallRecorder : IDisposable
{
    private readonly CallInfo m_callInfo;
    private readonly string m_filePath;
    private readonly ILogger m_logger;
    /// <summary>
    /// Null until StartAsync opens the file, so Dispose before a start has nothing to close.
    /// </summary>
    private StreamWriter? m_streamWriter;

    public CallRecorder(CallInfo callInfo, string filePath, ILogger logger)
    {
        m_callInfo = callInfo;
        m_filePath = filePath;
        m_logger = logger;
    }

    public CallRecorderState State { get; private set; }

    /// <summary>
    /// Only the first call from NotStarted can succeed, and any later call returns false.
    /// FileMode.CreateNew throws if the file already exists, which is caught and reported as false;
    /// because State is set before the open, State is then already Active.
    /// </summary>
    public Task<bool> StartAsync()
    {
        try
        {
            if (State == CallRecorderState.NotStarted)
            {
                State = CallRecorderState.Active;
                m_streamWriter = new StreamWriter(m_filePath, new FileStreamOptions
                {
                    Access = FileAccess.Write,
                    Mode = FileMode.CreateNew,
                });
                m_logger?.LogInformation($"Call #{m_callInfo}: Call recording started ({m_filePath})");

                return Task.FromResult(true);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callInfo}: Error starting call recorder ({m_filePath}): {ex.Message}");
        }

        return Task.FromResult(false);
    }

    public Task<bool> PauseAsync()
    {
        try
        {
            // Pausing an already paused recorder still returns true, while NotStarted and Finished
            // return false.
            if (State is CallRecorderState.Active or CallRecorderState.Paused)
            {
                State = CallRecorderState.Paused;
                m_logger?.LogInformation($"Call #{m_callInfo}: Call recording paused ({m_filePath})");
                return Task.FromResult(true);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callInfo}: Error pausing call recorder ({m_filePath}): {ex.Message}");
        }

        return Task.FromResult(false);
    }

    public Task<bool> ResumeAsync()
    {
        try
        {
            // Also accepts Active, so resuming a running recorder returns true without any other
            // effect.
            if (State is CallRecorderState.Active or CallRecorderState.Paused)
            {
                State = CallRecorderState.Active;
                m_logger?.LogInformation($"Call #{m_callInfo}: Call recording resumed ({m_filePath})");
                return Task.FromResult(true);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callInfo}: Error resuming call recorder ({m_filePath}): {ex.Message}");
        }

        return Task.FromResult(false);
    }

    public Task<bool> FinishAsync()
    {
        try
        {
            // Finishing works from any earlier state, including NotStarted, and a second call
            // returns false.
            if (State != CallRecorderState.Finished)
            {
                State = CallRecorderState.Finished;
                Dispose();

                m_logger?.LogInformation($"Call #{m_callInfo}: Call recording finished ({m_filePath})");
                return Task.FromResult(true);
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callInfo}: Error finishing call recorder ({m_filePath}): {ex.Message}");
        }

        return Task.FromResult(false);
    }

    /// <summary>
    /// Calling it more than once only disposes the same StreamWriter again, which has no further
    /// effect. It leaves State unchanged, so a direct call skips the Finished transition.
    /// </summary>
    public void Dispose()
    {
        try
        {
            m_streamWriter?.Dispose();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Call #{m_callInfo}: Error disposing call recorder ({m_filePath}): {ex.Message}");
        }
    }
}
