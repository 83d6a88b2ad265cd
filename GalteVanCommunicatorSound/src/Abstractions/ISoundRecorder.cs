namespace GalteVan.Communicator.Sound.Abstractions;

/// <summary>
/// Captures PCM from a microphone.
/// </summary>
public interface ISoundRecorder : IDisposable
{
    bool IsRecording { get; }

    Task<SoundInitResult> InitAsync();

    Task<ActionResult> StartAsync();

    Task<ActionResult> StopAsync();

    int Read(byte[] buffer, int count);

    bool ReadExactly(byte[] buffer, int count, CancellationToken cancellationToken);
}
