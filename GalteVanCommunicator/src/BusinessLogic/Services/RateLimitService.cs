/*
 * Produces an escalating back-off delay from a count of consecutive failures, with FailTimeouts
 * giving milliseconds per count. Callers increment the count after a failure, reset it after a
 * success, and await DelayIfRequired before retrying. A reset cancels any delay in progress
 * through a shared cancellation source that is replaced under the lock.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class RateLimitService
{
    public RateLimitService(ILogger<RateLimitService> logger)
    {
        m_logger = logger;
        // The index is the fail count: counts 0 and 1 give no delay, 2 gives 100 ms, and count 10
        // onward gives 60 000 ms.
        FailTimeouts = [0, 0, 100, 200, 400, 1000, 2000, 5000, 10_000, 30_000, 60_000];
        m_cancellationTokenSource = new CancellationTokenSource();
    }

    public int[] FailTimeouts { get; set; }
    public string? LogMessage { get; set; }

    public void ResetFailCount()
    {
        try
        {
            CancellationTokenSource previousTokenSource;
            lock (m_sync)
            {
                m_failCount = 0;
                previousTokenSource = m_cancellationTokenSource;
                // The source is swapped under the lock but cancelled outside it. Delays linked to
                // the old source end early, while new delays link to the fresh one.
                m_cancellationTokenSource = new CancellationTokenSource();
            }

            try
            {
                previousTokenSource.Cancel();
            }
            finally
            {
                previousTokenSource.Dispose();
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed to reset fail count for " + LogMessage);
        }
    }

    public void IncrementFailCount()
    {
        int failCount;

        lock (m_sync)
        {
            // The count stops at the last index, so repeated failures keep the longest delay.
            if (m_failCount < FailTimeouts.Length - 1)
                m_failCount++;

            failCount = m_failCount;
        }

        m_logger.LogDebug("Incremented fail count for {Service}: {FailCount}", LogMessage, failCount);
    }

    public async Task DelayIfRequired(CancellationToken localCancellationToken)
    {
        long startedAt = Stopwatch.GetTimestamp();

        try
        {
            int timeout;
            CancellationTokenSource cancellationTokenSource;
            lock (m_sync)
            {
                // Math.Min keeps the index valid if FailTimeouts was replaced by a shorter array.
                timeout = FailTimeouts[Math.Min(m_failCount, FailTimeouts.Length - 1)];
                if (timeout <= 0)
                    return;

                cancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(localCancellationToken,
                        m_cancellationTokenSource.Token);
            }

            using (cancellationTokenSource)
            {
                m_logger.LogDebug("Delay for {Service}: {TimeoutMs}ms", LogMessage, timeout);
                await Task.Delay(timeout, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and swallowed, so the caller returns normally and must check
            // its own token. The logged reason distinguishes the caller's token from a reset.
            m_logger.LogDebug(
                "Delay for {Service} interrupted after {ElapsedMs:F1}ms: {Reason}",
                LogMessage,
                Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
                localCancellationToken.IsCancellationRequested ? "operation cancelled" : "retry reset"
            );
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed to delay for " + LogMessage);
        }
    }

    private readonly object m_sync = new();
    private readonly ILogger m_logger;
    private int m_failCount;
    private CancellationTokenSource m_cancellationTokenSource;
}
