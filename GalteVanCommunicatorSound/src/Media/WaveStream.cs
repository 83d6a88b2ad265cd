/*
 * Collects raw PCM bytes in memory and writes them as a WAV file with a 44-byte header whose
 * format fields come from SoundOptions. Append can be called any number of times before SaveAsync.
 * The buffer is never cleared, so each save writes everything appended so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace GalteVan.Communicator.Sound.Media;

internal class WaveStream
{
    private readonly SoundOptions m_options;
    private List<byte> m_buffer;

    public WaveStream(SoundOptions options)
    {
        m_options = options;
        m_buffer = new List<byte>(1048576);
    }

    public void Append(IEnumerable<byte> buffer)
    {
        m_buffer.AddRange(buffer);
    }

    public async Task SaveAsync(string fileName)
    {
        using var fileStream = File.Create(fileName);

        // RIFF
        await fileStream.WriteAsync(Encoding.ASCII.GetBytes("RIFF")).ConfigureAwait(false);
        // The RIFF size counts the bytes after this field: 4 for WAVE, 24 for the fmt chunk and 8
        // for the data header make 36, plus the data.
        await fileStream.WriteAsync(BitConverter.GetBytes(m_buffer.Count + 36)).ConfigureAwait(false);

        // WAVE
        await fileStream.WriteAsync(Encoding.ASCII.GetBytes("WAVE")).ConfigureAwait(false);

        // fmt
        await fileStream.WriteAsync(Encoding.ASCII.GetBytes("fmt ")).ConfigureAwait(false);
        await fileStream.WriteAsync(BitConverter.GetBytes(16)).ConfigureAwait(false);
        // Format tag 1 marks uncompressed PCM and goes with the 16-byte fmt chunk size written
        // above.
        await fileStream.WriteAsync(BitConverter.GetBytes((short)1)).ConfigureAwait(false);
        await fileStream.WriteAsync(BitConverter.GetBytes((short)m_options.ChannelsCount)).ConfigureAwait(false);
        await fileStream.WriteAsync(BitConverter.GetBytes(m_options.SampleRate)).ConfigureAwait(false);
        // Byte rate: 32000 Hz, 16 bits, mono gives 32000 * 16 * 1 / 8 = 64000.
        await fileStream.WriteAsync(BitConverter.GetBytes((m_options.SampleRate * m_options.BitsPerSample * m_options.ChannelsCount) / 8)).ConfigureAwait(false);
        await fileStream.WriteAsync(BitConverter.GetBytes((short)((m_options.BitsPerSample * m_options.ChannelsCount) / 8))).ConfigureAwait(false);
        await fileStream.WriteAsync(BitConverter.GetBytes((short)m_options.BitsPerSample)).ConfigureAwait(false);

        // data
        await fileStream.WriteAsync(Encoding.ASCII.GetBytes("data")).ConfigureAwait(false);
        await fileStream.WriteAsync(BitConverter.GetBytes(m_buffer.Count)).ConfigureAwait(false);
        await fileStream.WriteAsync(m_buffer.ToArray()).ConfigureAwait(false);

        await fileStream.FlushAsync().ConfigureAwait(false);
        fileStream.Close();
    }
}
