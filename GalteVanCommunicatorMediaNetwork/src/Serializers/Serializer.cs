/*
 * Writes values one after another into a caller-supplied span through a forward cursor, using the
 * host's byte order via BitConverter. Each Write checks that the whole value fits before touching
 * the buffer. A value that does not fit, or a null or empty input, clears a validity flag; after
 * that every Write does nothing and Index reports 0. Each Write returns a copy of the struct, so
 * in a chain the final state is in the last returned value, and that is where Index must be read.
 */
using System.Buffers.Binary;
using System.Text;

using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

/// <summary>
/// Class to help serialization.
/// </summary>
public ref struct Serializer(Span<byte> bytes)
{
    private Span<byte> m_bytes = bytes;

    private int m_index = 0;

    /// <summary>
    /// Once this is false, it never becomes true again for this instance.
    /// </summary>
    private bool m_isValid = true;

    /// <summary>
    /// Resulting index in buffer.
    /// </summary>
    public int Index => (m_isValid != true) ? 0 : m_index; // if serialization error then no matter how many bytes have been written

    /// <summary>
    /// With a 12-byte buffer, a first long moves the cursor to 8. A second long needs 8 + 8 = 16
    /// &gt; 12, so it writes nothing and Index becomes 0.
    /// </summary>
    public Serializer Write(long value)
    {
        if (!m_isValid) return this;

        int length = sizeof(long);

        if (m_index + length > m_bytes.Length)
        {
            m_isValid = false;
        }
        else
        {
            // BitConverter uses machine byte order, so the layout follows the host rather than a
            // fixed endianness.
            m_isValid = BitConverter.TryWriteBytes(m_bytes.Slice(m_index, length), value) && m_isValid;
            m_index += length;
        }

        return this;
    }

    public Serializer Write(int value)
    {
        if (!m_isValid) return this;

        int length = sizeof(int);

        if (m_index + length > m_bytes.Length)
        {
            m_isValid = false;
        }
        else
        {
            m_isValid = BitConverter.TryWriteBytes(m_bytes.Slice(m_index, length), value) && m_isValid;
            m_index += length;
        }

        return this;
    }

    public Serializer Write(ushort value)
    {
        if (!m_isValid) return this;

        int length = sizeof(ushort);

        if (m_index + length > m_bytes.Length)
        {
            m_isValid = false;
        }
        else
        {
            m_isValid = BitConverter.TryWriteBytes(m_bytes.Slice(m_index, length), value) && m_isValid;
            m_index += length;
        }

        return this;
    }

    public Serializer Write(byte value)
    {
        if (!m_isValid) return this;

        int length = sizeof(byte);

        if (m_index + length > m_bytes.Length)
        {
            m_isValid = false;
        }
        else
        {
            m_bytes[m_index] = value;
            m_index += length;
        }

        return this;
    }

    public Serializer Write(byte[] value)
    {
        if (!m_isValid) return this;
        // An empty array is accepted and writes nothing; only null fails.
        if (value == null) { m_isValid = false; return this; } // can't serialize null
        
        int length = value.Length;

        if (m_index + length > m_bytes.Length)
        {
            m_isValid = false;
        }
        else
        {
            value.CopyTo(m_bytes[m_index..]);
            m_index += length;
        }

        return this;
    }

    public Serializer Write(string value)
    {
        if (!m_isValid) return this;
        if (value == null) { m_isValid = false; return this; } // can't serialize null

        // For "ab" the length is 3 + 4 = 7 bytes: one length byte holding 4, four bytes of UTF-16
        // text, then two terminator bytes that the cursor skips without writing.
        int length = 3 + value.Length * 2; // serialized length in bytes = length of a string + length in bytes + terminating zero

        if (m_index + length > m_bytes.Length)
        {
            m_isValid = false;
        }
        else
        {
            // The prefix counts text bytes only, excluding itself and the terminator.
            m_bytes[m_index] = (byte)(value.Length * 2); // length in bytes
            m_index++;
            Encoding.Unicode.GetBytes(value).CopyTo(m_bytes[m_index..]);
            m_index += length - 1;
        }

        return this;
    }

    public Serializer Write(bool value)
    {
        return Write(value ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// Writes the call id, then the connection id, 16 bytes in all. The inner calls change this
    /// instance, so a failure in either one carries into the returned copy.
    /// </summary>
    public Serializer Write(NetConnectionInfo value)
    {
        Write(value.CallId);
        Write(value.ConnectionId);

        return this;
    }

    public Serializer Write(EnTelephonyCloseResult value)
    {
        return Write((int)value);
    }

    public Serializer Write(Span<byte> value)
    {
        if (!m_isValid) return this;
        // Unlike the byte[] overload, an empty span marks the serializer invalid.
        if (value.IsEmpty) { m_isValid = false; return this; }

        int length = value.Length;
        if (m_index + length > m_bytes.Length)
        {
            m_isValid = false;
        }
        else
        {
            value.CopyTo(m_bytes[m_index..]);
            m_index += length;
        }

        return this;
    }

    /// <summary>
    /// Both uint fields are widened to long, so each address takes 16 bytes.
    /// </summary>
    public Serializer Write(NetIpAddress value)
    {
        Write((long)value.Port);
        Write((long)value.Ip);

        return this;
    }
}
