// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the ringtone and signal player on
// net10.0. It takes the same WAV bytes as the Windows player (a 44-byte header read as WaveHeader,
// then PCM) and plays them to the speaker whose id is a file path: each PlayAsync writes a new WAV
// file in the folder named after the speaker ("wave-<time>-<n>.wav"), 20 ms of sound every 20 ms,
// once or in a loop until Stop.
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Sound
{
    public class WavePlayer : IWavePlayer
    {
        private const int ChunkMilliseconds = 20;

        private readonly object m_stateLock = new();
        private readonly ILogger m_logger;
        private readonly byte[]? m_data;
        private readonly int m_dataOffset;
        private readonly int m_dataLength;
        private readonly WaveHeader m_header;
        private readonly FrameClock m_clock;
        private int m_dataCurrentPosition;
        private WavePlayType m_playType;
        private WavFileWriter? m_writer;
        private byte[] m_chunk = [];

        public unsafe WavePlayer(string deviceId, byte[] data, ILogger logger, bool useWasapi = false)
        {
            m_logger = logger;

            DeviceId = deviceId;
            UseWasapi = useWasapi;

            // As on Windows, data of 44 bytes or fewer leaves m_data null, and then PlayAsync and
            // Stop do nothing.
            if (data != null && data.Length > WaveHeader.Size)
            {
                fixed (byte* pBHdr = data)
                {
                    m_header = *(WaveHeader*)pBHdr;
                }

                m_data = data;
                m_dataOffset = WaveHeader.Size;
                m_dataLength = data.Length - m_dataOffset;
            }

            m_clock = new FrameClock(TimeSpan.FromMilliseconds(ChunkMilliseconds), PlayChunk, "WAV ringtone", logger);
        }

        public string DeviceId { get; }

        public bool UseWasapi { get; }

        ~WavePlayer() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts playing and returns; a second call while playing only changes the play type.
        /// </summary>
        public Task PlayAsync(WavePlayType type)
        {
            m_logger?.LogDebug("Wav player starting playing ({0})", type);

            m_playType = type;

            if (m_data == null)
            {
                return Task.CompletedTask;
            }

            lock (m_stateLock)
            {
                if (m_writer != null)
                {
                    return Task.CompletedTask;
                }

                if (!WavFile.IsSpeakerAvailable(DeviceId))
                {
                    m_logger?.LogError("Output device not found by id " + DeviceId);
                    return Task.CompletedTask;
                }

                var blockAlign = Math.Max(1, m_header.SampleLengthInBytes);
                var chunkLength = (int)(m_header.SampleRate * ChunkMilliseconds / 1000) * blockAlign;
                if (chunkLength <= 0 || m_dataLength < blockAlign)
                {
                    m_logger?.LogError("Wav player can't play {0} bytes of {1} Hz", m_dataLength, m_header.SampleRate);
                    return Task.CompletedTask;
                }

                m_chunk = new byte[chunkLength];
                m_dataCurrentPosition = 0;
                m_writer = new WavFileWriter(WavFile.CreateOutputPath(DeviceId, "wave"), m_header.SampleRate, m_header.Channels, m_header.BitsPerSample);
                m_logger?.LogDebug("Wav player plays to {0}", m_writer.FilePath);
            }

            // A single play that ended by itself leaves its clock to be stopped before a restart.
            m_clock.Stop();
            m_clock.Start();
            return Task.CompletedTask;
        }

        public void Stop()
        {
            if (m_data == null)
            {
                return;
            }

            m_clock.Stop();
            CloseWriter();

            m_logger?.LogDebug("Wav player stopped playing");
        }

        /// <summary>
        /// Writes the next chunk; a single play ends with the chunk that holds the end of the data,
        /// a loop starts again at the beginning.
        /// </summary>
        private bool PlayChunk()
        {
            var frameAlignedLength = m_dataLength - m_dataLength % Math.Max(1, m_header.SampleLengthInBytes);
            var offset = 0;

            while (offset < m_chunk.Length)
            {
                if (m_dataCurrentPosition >= frameAlignedLength)
                {
                    if (m_playType == WavePlayType.Single)
                    {
                        break;
                    }

                    m_dataCurrentPosition = 0;
                }

                var count = Math.Min(frameAlignedLength - m_dataCurrentPosition, m_chunk.Length - offset);
                m_data!.AsSpan(m_dataOffset + m_dataCurrentPosition, count).CopyTo(m_chunk.AsSpan(offset));
                m_dataCurrentPosition += count;
                offset += count;
            }

            lock (m_stateLock)
            {
                m_writer?.Write(m_chunk.AsSpan(0, offset));

                if (m_playType == WavePlayType.Single && m_dataCurrentPosition >= frameAlignedLength)
                {
                    // All data has been played back.
                    m_writer?.Dispose();
                    m_writer = null;
                    return false;
                }
            }

            return true;
        }

        private void CloseWriter()
        {
            lock (m_stateLock)
            {
                m_writer?.Dispose();
                m_writer = null;
            }
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }
    }
}
