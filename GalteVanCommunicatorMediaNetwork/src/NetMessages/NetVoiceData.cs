/*
 * Voice packet whose payload lives in a buffer rented from the shared ArrayPool. Setting Data
 * copies the input into a fresh rental, and Dispose returns that rental to the pool.
 */
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

using System.Buffers;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

public class NetVoiceData : INetMessage, IDisposable
{
    /// <summary>
    /// Информация о соединении.
    /// </summary>
    public NetConnectionInfo ConnectionInfo { get; set; }

    public Span<byte> Data
    {
        get
        {
            if (m_length == 0)
            {
                return Span<byte>.Empty;
            }
            // Rented arrays can be longer than requested, so the span is cut to m_length.
            return m_data.AsSpan(0, m_length);

        }
        set
        {
            if (m_data != null)
            {
                // The previous rental goes back to the pool first, so spans read earlier from Data
                // must not be used after a set.
                ArrayPool<byte>.Shared.Return(m_data);
            }

            if (value.IsEmpty)
            {
                m_data = null;
                m_length = 0;
            }
            else
            {
                m_length = value.Length;
                m_data = ArrayPool<byte>.Shared.Rent(m_length);
                value.CopyTo(m_data);
            }
        }
    }

    private byte[] m_data;

    private int m_length;
    
    public void Dispose()
    {
        if (m_data != null)
        {
            ArrayPool<byte>.Shared.Return(m_data);
            m_data = null;
            m_length = 0;
        }
    }
}
