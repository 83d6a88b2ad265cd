// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the speaker volume on net10.0, in
// place of the MMDevice endpoint volume. A file speaker records the samples as they are played, so
// its volume is full scale (1.0) when the speaker is available and unknown (null) otherwise.
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Sound;

public class VolumeService
{
    private readonly ILogger? m_logger;

    public VolumeService(ILogger<VolumeService>? logger)
    {
        m_logger = logger;
    }

    /// <summary>
    /// Returns 1.0 for an available file speaker, or null if there is none or an error occurred.
    /// </summary>
    public float? GetVolume(string deviceId)
    {
        try
        {
            return WavFile.IsSpeakerAvailable(deviceId) ? 1f : null;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error getting volume for {0}", deviceId);
            return null;
        }
    }
}
