using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GalteVan.Communicator.Sound.Buffers;

namespace GalteVan.Communicator.Sound.Abstractions;

/// <summary>
/// One input of a player: the buffer that it plays, started and stopped with the player.
/// </summary>
public interface ISoundAudioInput : IDisposable
{
    /// <summary>
    /// Gets the buffer whose PCM this input plays.
    /// </summary>
    IMediaBuffer Buffer { get; }

    /// <summary>
    /// Method to start playing the buffer.
    /// </summary>
    ActionResult Play();

    /// <summary>
    /// Method to stop playing the buffer.
    /// </summary>
    ActionResult Stop();

    /// <summary>
    /// Sets the processor that is told of each read of the buffer.
    /// </summary>
    void SetErrorProcessor(IInputErrorProcessor errorProcessor);
}

/// <summary>
/// Carries the failure along with whether the input was stopped, so handlers can tell a fatal error
/// from a transient one.
/// </summary>
internal record AudioInputReadError(Exception Exception, string Message, bool IsStopped, ISoundAudioInput AudioInput);
