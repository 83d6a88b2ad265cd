/*
 * Creates Speex decoders and encoders for the codec factory interface. Each method first maps the
 * sampling rate to a Speex mode, logging and returning null for a rate that has no mode. It then
 * constructs and initializes the codec; if initialization reports failure or anything throws, the
 * partly built codec is disposed and null is returned, so callers receive either a ready codec or
 * null.
 */
using System;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Codecs;
using GalteVan.Communicator.Sound.Codecs.Abstractions;

namespace GalteVan.Communicator.BusinessLogic.Services
{
    internal class SpeexCodecFactory: ICodecFactory
    {
        #region Constructors

        public SpeexCodecFactory(ILogger<SpeexCodecFactory> logger)
        {
            m_logger=logger;
        }

        #endregion // Constructors

        #region ICodecFactory members

        public ICodecDecoder CreateDecoder(int samplingRate)
        {
            SpeexDecoder decoder=null;

            try
            {
                EnSpeexMode speexMode;

                try
                {
                    // ToSpeexMode throws for a rate it cannot map; that is caught here so no codec
                    // is created for it.
                    speexMode=samplingRate.ToSpeexMode();
                }
                catch
                {
                    m_logger?.LogError($"Incorrect Speex sampling rate {samplingRate}");
                    return null;
                }

                decoder=new SpeexDecoder();
                if(decoder.Initialize(speexMode))
                    return decoder;
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Can't create Speex decoder for sampling rate: {samplingRate}");
            }

            // Reached when Initialize returns false or an exception was caught; disposes the codec
            // that was constructed but never returned.
            decoder?.Dispose();
            return null;
        }

        public ICodecEncoder CreateEncoder(int samplingRate, int bytesPerSample)
        {
            SpeexEncoder encoder=null;

            try
            {
                EnSpeexMode speexMode;

                try
                {
                    speexMode=samplingRate.ToSpeexMode();
                }
                catch
                {
                    m_logger?.LogError($"Incorrect Speex sampling rate {samplingRate}");
                    return null;
                }

                encoder=new SpeexEncoder(m_logger);
                // The last argument is bytesPerSample times samplingRate, so 2 bytes per sample at
                // 16000 Hz passes 32000.
                if(encoder.Initialize(speexMode, true, false, bytesPerSample * samplingRate))
                {
                    // Quality and complexity are applied only after initialization succeeds.
                    encoder.SetQuality(10);
                    encoder.SetComplexity(5);

                    return encoder;
                }
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Can't create Speex encoder for sampling rate: {samplingRate}");
            }

            encoder?.Dispose();
            return null;
        }

        #endregion // ICodecFactory members

        #region Fields

        private readonly ILogger m_logger;

        #endregion // Fields
    }
}
