/*
 * Base class that gives derived USB workers a cancellable session and a single-holder lock.
 * SyncStart creates a token source linked to the caller's token. SyncDelay, Lock and LockAsync use
 * that source and return early or false once SyncStop has cleared it. SyncStart must therefore run
 * before any delay or lock. Failures are logged and returned as false rather than thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

public class UsbSync : IDisposable
{
    /// <summary>
    /// May be null; every log call uses the null-conditional operator.
    /// </summary>
    protected readonly ILogger m_logger;
    /// <summary>
    /// Initial and maximum count of 1 allow one holder at a time.
    /// </summary>
    protected readonly SemaphoreSlim m_semaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Null means stopped; each SyncStart replaces it with a new linked source.
    /// </summary>
    protected CancellationTokenSource m_cancellationToken;
    
    public UsbSync(ILogger logger)
    {
        m_logger = logger;
    }
    
    // ---------- SYNC ----------

    protected bool IsSyncStopped => m_cancellationToken == null;
    
    protected bool SyncStart(CancellationToken suppliedToken)
    {
        try
        {
            // The linked source cancels when either suppliedToken or SyncStop cancels it.
            m_cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(suppliedToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            m_logger
                ?.LogError(ex, "[UsbSync] failed to start");
            return false;
        }
        
        return true;
    }

    public bool SyncStop()
    {
        try
        {
            m_logger
                ?.LogInformation("[UsbSync] stopping");
            
            if (IsSyncStopped)
                return true;
            
            // Cancelling wakes pending Wait, WaitAsync and Delay calls on the old token with
            // OperationCanceledException. Nulling the field afterwards makes later calls see the
            // stopped state.
            m_cancellationToken?.Cancel();
            m_cancellationToken = null;
        }
        catch (Exception ex)
        {
            m_logger
                ?.LogError(ex, "[UsbSync] failed to stop");
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// The null fallback of true makes a missing source count as cancelled.
    /// </summary>
    protected bool IsCancellationRequested => IsSyncStopped || (m_cancellationToken?.Token.IsCancellationRequested ?? true);

    protected async Task SyncDelay(int ms)
    {
        try
        {
            if (IsSyncStopped)
                return;
            
            // A cancelled delay returns normally, so callers check IsCancellationRequested to tell
            // cancellation from a finished wait.
            await Task.Delay(ms, m_cancellationToken.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            m_logger
                ?.LogError(ex, "[UsbSync] failed to delay");
        }
    }
    
    // ---------- LOCK ----------

    protected async Task<bool> LockAsync()
    {
        // Returns true only when the semaphore was acquired, so Unlock must be called only after
        // true.
        try
        {
            if (IsSyncStopped)
                return false;
            
            await m_semaphore.WaitAsync(m_cancellationToken.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            m_logger
                ?.LogError(ex, "[UsbSync] failed to async lock");
            return false;
        }
        
        return true;
    }
    
    protected bool Lock()
    {
        try
        {
            if (IsSyncStopped)
                return false;
            
            // Blocks the calling thread until the slot frees or the session is cancelled.
            m_semaphore.Wait(m_cancellationToken.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            m_logger
                ?.LogError(ex, "[UsbSync] failed to lock");
            return false;
        }
        
        return true;
    }
    
    protected bool Unlock()
    {
        try
        {
            // Not tied to the session state, so a lock taken before SyncStop can still be
            // released. Releasing an unheld slot exceeds the maximum of 1; that exception is
            // caught and returned as false.
            m_semaphore.Release();
        }
        catch (Exception ex)
        {
            m_logger
                ?.LogError(ex, "[UsbSync] failed to unlock");
            return false;
        }
        
        return true;
    }
    
    // ---------- IDisposable Support ----------
    
    public virtual void Dispose()
    {
        // The source is disposed without being cancelled. Later Lock calls hit disposed objects,
        // and those exceptions are logged and returned as false.
        try
        {
            m_semaphore?.Dispose();
            m_cancellationToken?.Dispose();
        }
        catch (Exception ex)
        {
            m_logger
                ?.LogError(ex, "[UsbSync] failed to dispose");
        }
    }
}
