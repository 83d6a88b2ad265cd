// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the WAV files that take the place of
// the devices. A microphone is a PCM WAV file that is read; a speaker is a file path, and what is
// played to it is written to a new WAV file per session in a folder named after it (for the speaker
// "/dir/speaker.wav": "/dir/speaker/call-<time>-<n>.wav"), so every call and ringtone keeps its own
// recording.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace GalteVan.Communicator.Sound;

internal static class WavFile
{
    private static int m_outputCount;

    /// <summary>
    /// Finds the format and the PCM of a RIFF/WAVE file, skipping chunks other than "fmt " and
    /// "data". Returns false if the file is not a PCM WAV.
    /// </summary>
    public static bool TryRead(byte[] file, out WaveHeader format, out int dataOffset, out int dataLength)
    {
        format = default;
        dataOffset = 0;
        dataLength = 0;

        if (file.Length < 12
            || Encoding.ASCII.GetString(file, 0, 4) != "RIFF"
            || Encoding.ASCII.GetString(file, 8, 4) != "WAVE")
        {
            return false;
        }

        bool hasFormat = false;
        int position = 12;
        while (position + 8 <= file.Length)
        {
            var chunkId = Encoding.ASCII.GetString(file, position, 4);
            var chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(position + 4));
            var chunkStart = position + 8;
            var available = file.Length - chunkStart;

            if (chunkId == "fmt " && available >= 16)
            {
                var fmt = file.AsSpan(chunkStart);
                format = WaveHeader.Create(
                    BinaryPrimitives.ReadUInt32LittleEndian(fmt.Slice(4)),
                    BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(2)),
                    BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(14)),
                    0);
                format.AudioFormat = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                hasFormat = true;
            }
            else if (chunkId == "data")
            {
                // A streamed file may carry a size larger than what was written.
                dataOffset = chunkStart;
                dataLength = (int)Math.Min(chunkSize, (uint)available);
                format.DataChunkSize = (uint)dataLength;
                return hasFormat && format.AudioFormat == 1;
            }

            // Chunks are padded to an even length.
            position = (int)Math.Min(file.Length, chunkStart + (long)chunkSize + (chunkSize & 1));
        }

        return false;
    }

    /// <summary>
    /// A speaker is usable when the folder of its path exists.
    /// </summary>
    public static bool IsSpeakerAvailable(string? speakerId)
    {
        var folder = string.IsNullOrWhiteSpace(speakerId) ? null : Path.GetDirectoryName(Path.GetFullPath(speakerId));
        return folder != null && Directory.Exists(folder);
    }

    /// <summary>
    /// A new file name for one session of what is played to the speaker, in the folder named after
    /// the speaker: "kind-yyyyMMdd-HHmmss-fff-pid-n.wav".
    /// </summary>
    public static string CreateOutputPath(string speakerId, string kind)
    {
        var fullPath = Path.GetFullPath(speakerId);
        var folder = Path.Combine(Path.GetDirectoryName(fullPath)!, Path.GetFileNameWithoutExtension(fullPath));
        Directory.CreateDirectory(folder);

        var number = Interlocked.Increment(ref m_outputCount);
        return Path.Combine(folder, $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}-{number}.wav");
    }

    /// <summary>
    /// Writes a WAV file holding <paramref name="pcm"/>.
    /// </summary>
    public static void Write(string path, uint sampleRate, ushort channels, ushort bitsPerSample, ReadOnlySpan<byte> pcm)
    {
        using var writer = new WavFileWriter(path, sampleRate, channels, bitsPerSample);
        writer.Write(pcm);
    }
}

/// <summary>
/// Streams PCM into a WAV file: the header is written first with no data, and its sizes are set
/// when the writer is disposed.
/// </summary>
internal sealed class WavFileWriter : IDisposable
{
    private readonly object m_lock = new();
    private FileStream? m_stream;
    private WaveHeader m_header;

    public WavFileWriter(string path, uint sampleRate, ushort channels, ushort bitsPerSample)
    {
        FilePath = path;
        m_header = WaveHeader.Create(sampleRate, channels, bitsPerSample, 0);
        m_stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        m_stream.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<WaveHeader>(ref m_header)));
        m_stream.Flush();
    }

    public string FilePath { get; }

    /// <summary>
    /// Appends PCM; after Dispose nothing is written.
    /// </summary>
    public void Write(ReadOnlySpan<byte> pcm)
    {
        lock (m_lock)
        {
            if (m_stream == null)
            {
                return;
            }

            m_stream.Write(pcm);
            m_stream.Flush();
            m_header.DataChunkSize += (uint)pcm.Length;
        }
    }

    public void Dispose()
    {
        lock (m_lock)
        {
            if (m_stream == null)
            {
                return;
            }

            m_header.ChunkSize = 36 + m_header.DataChunkSize;
            m_stream.Position = 0;
            m_stream.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<WaveHeader>(ref m_header)));
            m_stream.Dispose();
            m_stream = null;
        }
    }
}
