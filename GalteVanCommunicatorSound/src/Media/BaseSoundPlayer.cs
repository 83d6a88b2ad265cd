/*
 * Base for players that mix several named audio inputs, leaving device work to subclasses through
 * the Internal hooks. Inputs live in a dictionary that changes only under m_inputsLock. After each
 * change a fresh array copy is published with Volatile.Write, so GetAllInputs, ClearBuffers and
 * error reporting read it without locking. The expected order is InitAsync, then AddInput and
 * Start, with Stop and Dispose at the end. Each input reports read failures through an
 * InputErrorProcessor to ProcessInputReadError, which forwards them to the callback given to
 * Start.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;

namespace GalteVan.Communicator.Sound.Media;

internal abstract class BaseSoundPlayer<TAudioInput> : ISoundPlayer
    where TAudioInput : ISoundAudioInput
{
    private readonly object m_inputsLock = new();
    protected readonly ILogger m_logger;
    private readonly Dictionary<string, TAudioInput> m_inputs;
    private Action<PlayingError>? m_onPlayingError;
    /// <summary>
    /// Copy-on-write view of m_inputs: it is replaced as a whole and never changed in place, so a
    /// reader holding an old array keeps a consistent list.
    /// </summary>
    protected KeyValuePair<string, TAudioInput>[] m_inputSnapshot = [];

    public BaseSoundPlayer(SoundOptions options, ILogger logger)
    {
        Options = options;
        m_logger = logger;
        m_inputs = new Dictionary<string, TAudioInput>(10);
    }

    ~BaseSoundPlayer()
    {
        Dispose(disposing: false);
    }

    public SoundOptions Options { get; private set; }

    public bool IsInitialized { get; private set; }

    public bool IsPlaying { get; private set; }

    public bool IsDisposed { get; private set; }


    public async Task<SoundInitResult> InitAsync()
    {
        // A second call does not run InitInternalAsync again and reports NotInitialized.
        if (IsInitialized)
        {
            return SoundInitResult.NotInitialized;
        }

        try
        {
            var result = await InitInternalAsync()
                .ConfigureAwait(false);

            // IsInitialized is set only on Ok. Any other result, or a thrown exception (logged and
            // returned as Failed), leaves InitAsync free to be tried again.
            if (result == SoundInitResult.Ok)
            {
                IsInitialized = true;
            }

            return result;
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed to initialize a sound player");

            return SoundInitResult.Failed;
        }
    }

    public IEnumerable<(string Id, TAudioInput Input)> GetAllInputs()
    {
        // Reads the published array without the lock, so the result can miss an input added after
        // the read.
        return Volatile.Read(ref m_inputSnapshot).Select(i => (i.Key, i.Value));
    }

    public ActionResult AddInput(string id, IMediaBuffer packetBuffer)
    {
        lock (m_inputsLock)
        {
            if (!IsInitialized)
            {
                return ActionResult.NotInitialized;
            }

            try
            {
                // Replacing an existing id disposes the previous input first, and a missing id
                // counts as Ok. The nested lock is re-entered by the same thread, which C# lock
                // allows.
                var removeInputResult = RemoveInput(id);
                if (removeInputResult != ActionResult.Ok)
                {
                    return removeInputResult;
                }

                var input = CreateInput(packetBuffer);

                // A null input from CreateInput falls through to Failed without changing the
                // dictionary.
                if (input is not null)
                {
                    // Five consecutive read errors make the processor try to stop this input.
                    input.SetErrorProcessor(new InputErrorProcessor(input, ProcessInputReadError, 5));
                    m_inputs[id] = input;
                    // An input added while the player is running starts at once instead of waiting
                    // for the next Start.
                    if (IsPlaying)
                    {
                        input.Play();
                    }

                    Volatile.Write(ref m_inputSnapshot, m_inputs.ToArray());

                    return ActionResult.Ok;
                }
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, $"Error on adding input '{id}' to Player: " + e.Message);
            }

            return ActionResult.Failed;
        }
    }

    public ActionResult RemoveInput(string id)
    {
        lock (m_inputsLock)
        {
            try
            {
                if (m_inputs.Remove(id, out var input))
                {
                    // The snapshot is republished before disposal, so later readers no longer see
                    // the removed input.
                    Volatile.Write(ref m_inputSnapshot, m_inputs.ToArray());
                    input.Dispose();
                }

                return ActionResult.Ok;
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, "Failed to remove input from a audio player");

                return ActionResult.Failed;
            }
        }
    }

    public IMediaBuffer? GetInput(string id)
    {
        lock (m_inputsLock)
        {
            return m_inputs.TryGetValue(id, out TAudioInput? input) ? input.Buffer : null;
        }
    }

    public ActionResult Start(Action<PlayingError> onPlayingError)
    {
        if (!IsInitialized)
        {
            return ActionResult.NotInitialized;
        }

        // The callback is stored before the IsPlaying check, so calling Start again while playing
        // replaces it.
        m_onPlayingError = onPlayingError;

        if (IsPlaying)
        {
            return ActionResult.Ok;
        }

        var result = StartInternal();

        if (result == ActionResult.Ok)
        {
            IsPlaying = true;
        }

        return result;
    }

    public ActionResult Stop()
    {
        if (!IsInitialized)
        {
            return ActionResult.NotInitialized;
        }

        if (!IsPlaying)
        {
            return ActionResult.Ok;
        }

        var result = StopInternal();

        if (result == ActionResult.Ok)
        {
            IsPlaying = false;
        }

        return result;
    }

    public ActionResult ClearBuffers()
    {
        try
        {
            // Bytes per second, used only for the log: 32000 Hz mono 16-bit gives 32000 * 2 =
            // 64000, so 6400 cleared bytes are logged as 100 ms.
            long bytesPerSecond = (long)Options.SampleRate * Options.SampleSize;
            foreach (var (inputId, input) in GetAllInputs())
            {
                // Count is read before Clear, so the log shows the amount discarded.
                int clearedBytes = input.Buffer?.Count ?? 0;
                input.Buffer?.Clear();
                m_logger?.LogInformation(
                    "PCM playback buffer cleared: reason=explicit_reset, player={Player}, input={Input}, bytes_before_clear={Bytes}, milliseconds_before_clear={Milliseconds:F3}",
                    GetType().Name,
                    inputId,
                    clearedBytes,
                    bytesPerSecond > 0 ? clearedBytes * 1000d / bytesPerSecond : 0);
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "Failed clearing buffers");

            return ActionResult.Failed;
        }

        return ActionResult.Ok;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (IsDisposed)
        {
            return;
        }

        // Set before any work, so a re-entrant or repeated call returns at once.
        IsDisposed = true;

        // Only explicit disposal stops playback and disposes inputs; the finalizer path just runs
        // DisposeInternal and empties the collections.
        if (disposing)
        {
            Stop();

            foreach (var (_, input) in GetAllInputs())
            {
                input.Dispose();
            }
        }

        DisposeInternal(disposing);
        lock (m_inputsLock)
        {
            m_inputs.Clear();
            Volatile.Write(ref m_inputSnapshot, []);
        }
    }

    protected abstract Task<SoundInitResult> InitInternalAsync();

    protected abstract TAudioInput CreateInput(IMediaBuffer packetBuffer);

    protected abstract ActionResult StartInternal();

    protected abstract ActionResult StopInternal();

    protected abstract void DisposeInternal(bool disposing);

    private void ProcessInputReadError(AudioInputReadError error)
    {
        if (m_onPlayingError is not null)
        {
            // Maps the failing input back to its id through the snapshot. If the input was already
            // removed, FirstOrDefault yields a default pair and the id is null.
            var inputIdValue = Volatile.Read(ref m_inputSnapshot).FirstOrDefault(p => p.Value.Equals(error.AudioInput));

            var message = error.Message ?? error.Exception?.Message;

            PlayingError playingError = new(InnerException: error.Exception, InputDeviceId: inputIdValue.Key, IsStopped: error.IsStopped, Message: message);

            m_onPlayingError(playingError);
        }
    }
}
