/*
 * Writes primitive values one after another into a span owned by the caller, moving an index
 * forward as it goes. The first write that would overrun the span is rejected, and so are a null
 * array and an empty span. Once that happens the serializer is marked invalid, every later write
 * does nothing, and Index reports 0. Numbers use BitConverter's machine byte order. Strings are
 * stored as a 4-byte byte count followed by UTF-16 data.
 */
using System.Text;

namespace GalteVan.Communicator.BusinessLogic.Storages;

/// <summary>
/// Serializes primitives to preallocated byte array
/// </summary>
public ref struct Serializer
{
	/// <summary>
	/// Returning 0 once invalid lets callers treat a zero length as a failed serialization.
	/// </summary>
	public int Index => m_isValid ? m_index : 0;

	public Serializer(Span<byte> bytes)
	{
		this.m_bytes = bytes;
		this.m_index = 0;
		this.m_isValid = true;
	}

	private Span<byte> m_bytes;
	private int m_index;
	private bool m_isValid;

	/// <summary>
	/// Each Write changes this instance and returns a copy of the struct. Chained calls such as
	/// s.Write(a).Write(b) therefore update the copy, not s.
	/// </summary>
	public Serializer Write(long value)
	{
		if (!m_isValid)
			return this;

		const int length = 8;
		if (m_index + length > m_bytes.Length)
		{
			m_isValid = false;
			return this;
		}

		m_isValid = BitConverter.TryWriteBytes(m_bytes.Slice(m_index, length), value) && m_isValid;
		m_index += length;
		return this;
	}

	public Serializer Write(int value)
	{
		if (!m_isValid)
			return this;

		const int length = 4;
		if (m_index + length > m_bytes.Length)
		{
			m_isValid = false;
			return this;
		}

		m_isValid = BitConverter.TryWriteBytes(m_bytes.Slice(m_index, length), value) && m_isValid;
		m_index += length;
		return this;
	}

	public Serializer Write(ushort value)
	{
		if (!m_isValid)
			return this;

		const int length = 2;
		if (m_index + length > m_bytes.Length)
		{
			m_isValid = false;
			return this;
		}

		m_isValid = BitConverter.TryWriteBytes(m_bytes.Slice(m_index, length), value) && m_isValid;
		m_index += length;
		return this;
	}

	public Serializer Write(byte value)
	{
		if (!m_isValid)
			return this;

		const int length = 1;
		if (m_index + length > m_bytes.Length)
		{
			m_isValid = false;
			return this;
		}

		m_bytes[m_index] = value;
		m_index += length;
		return this;
	}

	public Serializer Write(byte[] value)
	{
		if (!m_isValid)
			return this;

		if (value == null)
		{
			m_isValid = false;
			return this;
		}

		int length = value.Length;
		if (m_index + length > m_bytes.Length)
		{
			m_isValid = false;
			return this;
		}

		value.CopyTo(m_bytes.Slice(m_index));
		m_index += length;
		return this;
	}

	/// <summary>
	/// The prefix holds a byte count, not a char count. For example, "ab" writes 4, then 4 bytes of
	/// UTF-16LE data, 8 bytes in all. A null string writes a prefix of 0 and no data.
	/// </summary>
	public Serializer Write(string value)
	{
		if (!m_isValid)
			return this;

		var length = value == null ? 0 : value.Length * 2;
		if (m_index + 4 + length > m_bytes.Length)
		{
			m_isValid = false;
			return this;
		}

		// Write(int) moves the index past the prefix, so the string bytes are copied right after
		// it.
		Write(length);

		if (length > 0)
		{
			var valueBytes = Encoding.Unicode.GetBytes(value);
			valueBytes.CopyTo(m_bytes.Slice(m_index));
		}

		m_index += length;
		return this;
	}

	public Serializer Write(bool value)
	{
		return Write((byte)(value ? 1 : 0));
	}

	public Serializer Write(Span<byte> value)
	{
		if (!m_isValid)
			return this;

		if (value.IsEmpty)
		{
			m_isValid = false;
			return this;
		}

		int length = value.Length;
		if (m_index + length > m_bytes.Length)
		{
			m_isValid = false;
			return this;
		}

		value.CopyTo(m_bytes.Slice(m_index));
		m_index += length;
		return this;
	}
}
