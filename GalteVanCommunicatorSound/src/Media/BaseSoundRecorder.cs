/*
 * Base for recorders that runs shared lifecycle checks around subclass hooks: InitAsync once, then
 * StartAsync and StopAsync, which change IsRecording only when the hook returns Ok. Reading
 * captured audio is left to the Read and ReadExactly overrides. Unlike the player base, InitAsync
 * lets hook exceptions propagate, while Dispose logs them and carries on.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Threading;
using System.Threading.Tasks;

using GalteVan.Communicator.Sound.Abstractions;

namespace GalteVan.Communicator.Sound.Media;

internal abstract class BaseSoundRecorder : ISoundRecorder
{
    public BaseSoundRecorder(SoundOptions options, ILogger logger)
    {
        Options = options;
        Logger = logger;
    }

    ~BaseSoundRecorder()
    {
        Dispose(false);
    }

    public SoundOptions Options { get; private set; }

    public bool IsInitialized { get; private set; }

    public bool IsRecording { get; private set; }

    public bool IsDisposed { get; private set; }

    protected ILogger Logger { get; }

    public abstract int Read(byte[] buffer, int count);

    public abstract bool ReadExactly(byte[] buffer, int count, CancellationToken cancellationToken);

    public async Task<SoundInitResult> InitAsync()
    {
        if (IsInitialized)
        {
            // A repeated init returns NotInitialized without calling the hook again.
            return SoundInitResult.NotInitialized;
        }

        var result = await InitInternalAsync().ConfigureAwait(false);

        if (result == SoundInitResult.Ok)
        {
            IsInitialized = true;
        }

        return result;
    }

    public async Task<ActionResult> StartAsync()
    {
        if (!IsInitialized)
        {
            return ActionResult.NotInitialized;
        }

        // Starting while already recording does nothing and reports Ok.
        if (IsRecording)
        {
            return ActionResult.Ok;
        }

        var result = await StartInternalAsync().ConfigureAwait(false);

        if (result == ActionResult.Ok)
        {
            IsRecording = true;
        }

        return result;
    }

    public async Task<ActionResult> StopAsync()
    {
        if (!IsInitialized)
        {
            return ActionResult.NotInitialized;
        }

        // Stopping when not recording reports Failed rather than Ok.
        if (!IsRecording)
        {
            return ActionResult.Failed;
        }

        var result = await StopInternalAsync().ConfigureAwait(false);

        if (result == ActionResult.Ok)
        {
            IsRecording = false;
        }

        return result;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected abstract Task<SoundInitResult> InitInternalAsync();

    protected abstract Task<ActionResult> StartInternalAsync();

    protected abstract Task<ActionResult> StopInternalAsync();

    protected abstract void DisposeInternal(bool disposing);

    private void Dispose(bool disposing)
    {
        try
        {
            // IsDisposed is set before DisposeInternal, so even if the hook throws, later calls
            // return early and the hook runs at most once.
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            DisposeInternal(disposing);
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "Failed to dispose sound recorder");
        }
    }
}
