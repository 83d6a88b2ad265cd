/*
 * Plain description of one audio device, set once through init accessors.
 */
namespace GalteVan.Communicator.Sound.Media;

public class MediaDeviceInfo
{
    public string Id { get; init; }
    public string Name { get; init; }
    public bool IsDefault { get; init; }
    public bool IsSpeaker { get; init; }
}
