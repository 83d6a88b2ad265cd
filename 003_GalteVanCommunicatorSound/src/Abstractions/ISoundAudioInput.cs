using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Pcm;

namespace GalteVan.Communicator.Sound.Abstractions;

/// <summary>
/// When using the Start method, invoked <see cref="ISoundAudioInput.DataAvailable"/> or any variants, such as <see cref="ISoundAudioInput.ReadAsync"/>, <see cref="ISoundAudioInput.Read(Span{byte})"/> etc.
/// </summary>
public interface ISoundAudioInput : IAsyncDisposable
{
    /// <summary>
    /// Gets the underlying devices friendly name.
    /// </summary>
    string FriendlyName { get; }

    /// <summary>
    /// Position has no contract beyond its type here.
    /// </summary>
    long Position { get; }

    /// <summary>
    /// Gets the underlying device ID for the given audio device.
    /// </summary>
    string DeviceId { get; }

    /// <summary>
    /// Gets the Wave format
    /// </summary>
    IPcmFormatInfo WaveFormat { get; }

    /// <summary>
    /// Gets the enabled state of the audio device.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Uses the DataAvailable events and writes the data to Stream
    /// </summary>
    Task CopyToAsync(System.IO.Stream outputStream, System.Threading.CancellationToken token);

    /// <summary>
    /// Method to start recording audio.
    /// </summary>
    /// <returns>The state of starting a recoding device.</returns>
    InputStartResult Start();

    /// <summary>
    /// Method to stop recording audio.
    /// </summary>
    /// <returns>The state of stopping a recording device.</returns>
    InputStopResult Stop();

}

/// <summary>
/// Carries the failure along with whether the input was stopped, so handlers can tell a fatal error
/// from a transient one.
/// </summary>
internal record AudioInputReadError(Exception Exception, string Message, bool IsStopped, ISoundAudioInput AudioInput);
