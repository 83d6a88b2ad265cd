namespace GalteVan.Communicator.Sound.Codecs.Abstractions;

/// <summary>
/// Creates the encoder and the decoders of a call.
/// </summary>
public interface ICodecFactory
{
    ICodecEncoder CreateEncoder(int samplingRate, int bytesPerSample);

    ICodecDecoder CreateDecoder(int samplingRate);
}
