/*
 * Reads numbers, length-prefixed UTF-16 strings and small records one after another from a byte
 * span, moving Index past each value read. If a value does not fit in the bytes left, IsValid
 * becomes false and stays false. After that, every read returns a default value and Index does not
 * move. Callers can chain reads and check IsValid once at the end. Numbers are read with
 * BitConverter, so they use the host's byte order.
 */
using System;
using System.Text;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers
{
	public ref struct Deserializer
	{
		private Span<byte> m_bytes;

		public Deserializer(Span<byte> bytes)
		{
			m_bytes = bytes;
			Index = 0;
			IsValid = true;
		}

		public bool IsValid { get; private set; }

		public int Index { get; private set; }

		public long GetLong()
		{
			int length = sizeof(long);
			// Example: at Index 6 in an 8-byte span, 6 + 8 > 8, so IsValid turns false, 0 is
			// returned and Index stays at 6.
			if (Index + length > m_bytes.Length)
			{
				IsValid = false;
			}
			else if (IsValid)
			{
				var result = BitConverter.ToInt64(m_bytes.Slice(Index, length));
				Index += length;
				return result;
			}

			return default;
		}

		public int GetInt()
		{
			int length = sizeof(int);
			if (Index + length > m_bytes.Length)
			{
				IsValid = false;
			}
			else if (IsValid)
			{
				var result = BitConverter.ToInt32(m_bytes.Slice(Index, length));
				Index += length;
				return result;
			}

			return default;
		}

		/// <summary>
		/// Wire form is one length byte (a count of UTF-16 bytes), then the text, then two bytes
		/// that are read and dropped; a length of 4 uses 1 + 4 + 2 = 7 bytes and gives two
		/// characters.
		/// </summary>
		public string GetString()
		{
			var lengthByte = GetByte();
			if (IsValid)
			{
				// A length of 0 or 1 returns null, not an empty string, but the two trailing bytes
				// are still read.
				if (lengthByte >= 2)
				{
					if (Index + lengthByte > m_bytes.Length)
					{
						IsValid = false;
					}
					else if (IsValid)
					{
						var result = Encoding.Unicode.GetString(m_bytes.Slice(Index, lengthByte));
						Index += lengthByte;
						GetByte();
						GetByte();
						return result;
					}

				}
				else
				{
					GetByte();
					GetByte();
				}

			}

			return null;
		}

		public ushort GetUshort()
		{
			int length = sizeof(ushort);
			if (Index + length > m_bytes.Length)
			{
				IsValid = false;
			}
			else if (IsValid)
			{
				var result = BitConverter.ToUInt16(m_bytes.Slice(Index, length));
				Index += length;
				return result;
			}

			return default;
		}

		public uint GetUint()
		{
			int length = sizeof(uint);
			if (Index + length > m_bytes.Length)
			{
				IsValid = false;
			}
			else if (IsValid)
			{
				var result = BitConverter.ToUInt32(m_bytes.Slice(Index, length));
				Index += length;
				return result;
			}

			return default;
		}

		public byte GetByte()
		{
			int length = sizeof(byte);
			if (Index + length > m_bytes.Length)
			{
				IsValid = false;
			}
			else if (IsValid)
			{
				var result = m_bytes[Index];
				Index += length;
				return result;
			}

			return default;
		}

		public bool GetBool()
		{
			int length = sizeof(bool);
			if (Index + length > m_bytes.Length)
			{
				IsValid = false;
			}
			else if (IsValid)
			{
				var result = m_bytes[Index] != 0;
				Index += length;
				return result;
			}

			return default;
		}

		public DateTime GetDateTime()
		{
			// The long is read as a UTC Windows file time; FromFileTimeUtc throws
			// ArgumentOutOfRangeException for a negative value.
			return DateTime.FromFileTimeUtc(GetLong());
		}

		public void CopyToFixedSize(Span<byte> destination)
		{
			// The number of bytes read is set by the destination's length, not by any prefix in
			// the data.
			int length = destination.Length;

			if (Index + length > m_bytes.Length)
			{
				IsValid = false;
				return;
			}

			if (IsValid)
			{
				m_bytes.Slice(Index, destination.Length).CopyTo(destination);
				Index += length;
			}
		}


		public NetConnectionInfo GetConnectionInfo()
		{
			var connectionInfo = new NetConnectionInfo();
			// CallId comes before ConnectionId on the wire.
			connectionInfo.CallId = GetLong();
			connectionInfo.ConnectionId = GetLong();
			return connectionInfo;
		}

		public NetIpAddress GetIpAddress()
		{
			var ipAddress = new NetIpAddress();
			// Port comes before Ip, so each address takes 8 bytes.
			ipAddress.Port = GetUint();
			ipAddress.Ip = GetUint();
			return ipAddress;
		}

	}
}
