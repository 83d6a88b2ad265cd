using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound
{
    /// <summary>
    /// The canonical 44-byte RIFF/WAVE header of a PCM file ("RIFF", "fmt " and "data" chunk
    /// headers back to back), read by overlaying it on the first bytes of the file. A file with
    /// other chunks before "data" does not match this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WaveHeader
    {
        public const int Size = 44;

        /// <summary>
        /// "RIFF"
        /// </summary>
        public uint ChunkId;

        /// <summary>
        /// Bytes after this field: 36 + data length.
        /// </summary>
        public uint ChunkSize;

        /// <summary>
        /// "WAVE"
        /// </summary>
        public uint Format;

        /// <summary>
        /// "fmt "
        /// </summary>
        public uint FmtChunkId;

        /// <summary>
        /// 16 for PCM.
        /// </summary>
        public uint FmtChunkSize;

        /// <summary>
        /// 1 for PCM.
        /// </summary>
        public ushort AudioFormat;

        public ushort Channels;

        public uint SampleRate;

        /// <summary>
        /// SampleRate * BlockAlign.
        /// </summary>
        public uint ByteRate;

        /// <summary>
        /// Bytes of one sample of all channels: Channels * BitsPerSample / 8.
        /// </summary>
        public ushort BlockAlign;

        public ushort BitsPerSample;

        /// <summary>
        /// "data"
        /// </summary>
        public uint DataChunkId;

        /// <summary>
        /// Length of the PCM that follows the header.
        /// </summary>
        public uint DataChunkSize;

        /// <summary>
        /// Bytes of one sample of all channels, e.g. 4 for 16-bit stereo.
        /// </summary>
        public int SampleLengthInBytes => Channels * BitsPerSample / 8;

        /// <summary>
        /// A PCM header for the given format and data length.
        /// </summary>
        public static WaveHeader Create(uint sampleRate, ushort channels, ushort bitsPerSample, uint dataLength)
        {
            var blockAlign = (ushort)(channels * bitsPerSample / 8);
            return new WaveHeader
            {
                ChunkId = 0x46464952, // "RIFF"
                ChunkSize = 36 + dataLength,
                Format = 0x45564157, // "WAVE"
                FmtChunkId = 0x20746D66, // "fmt "
                FmtChunkSize = 16,
                AudioFormat = 1,
                Channels = channels,
                SampleRate = sampleRate,
                ByteRate = sampleRate * blockAlign,
                BlockAlign = blockAlign,
                BitsPerSample = bitsPerSample,
                DataChunkId = 0x61746164, // "data"
                DataChunkSize = dataLength
            };
        }
    }
}
