using GalteVan.Communicator.Sound.Buffers;

namespace GalteVan.Communicator.Sound.Abstractions;

/// <summary>
/// Plays the PCM of several named inputs into a speaker.
/// </summary>
public interface ISoundPlayer : IDisposable
{
    Task<SoundInitResult> InitAsync();

    ActionResult AddInput(string id, IMediaBuffer packetBuffer);

    ActionResult RemoveInput(string id);

    IMediaBuffer? GetInput(string id);

    ActionResult Start(Action<PlayingError> onPlayingError);

    ActionResult Stop();

    ActionResult ClearBuffers();
}
