namespace GalteVan.Communicator.Sound.Abstractions;

/// <summary>
/// Told of each read of a playback input, so repeated failures can stop it.
/// </summary>
public interface IInputErrorProcessor
{
    void Success();

    void Failure(Exception e, string? message = null, bool isFatal = false);
}
