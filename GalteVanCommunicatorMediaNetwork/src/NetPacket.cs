/*
 * Wraps a byte array rented from the shared ArrayPool as a packet whose logical length never
 * exceeds that array. Data goes in through CopyFrom and out through AsSpan or CopyTo, and Dispose
 * hands the array back to the pool.
 */
using System;
using System.Buffers;

namespace GalteVan.Communicator.MediaNetwork.Telephony
{
	internal class NetPacket : IDisposable
	{
		private byte[] m_data;
		private int m_length;

		private NetPacket(byte[] data, int length)
		{
			m_data = data;
			Length = length;
		}

		~NetPacket()
		{
			Dispose(false);
		}

		#region Public methods

		public int Length
		{
			get => m_length;
			// Clamped to the rented array's size, so setting 5000 on a 4096-byte array gives 4096.
			set => m_length = Math.Min(value, m_data.Length);
		}

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		public Span<byte> AsSpan()
		{
			return new Span<byte>(m_data, 0, Length);
		}

		public int CopyTo(int offset, int count, Span<byte> buffer)
		{
			if (Length == 0)
			{
				return 0;
			}

			if (offset >= Length)
			{
				throw new ArgumentOutOfRangeException(nameof(offset));
			}

			if (offset + count > Length)
			{
				throw new ArgumentOutOfRangeException(nameof(count));
			}

			// Copies exactly count bytes to the start of buffer, so a buffer shorter than count
			// makes Slice throw.
			new Span<byte>(m_data, offset, count).CopyTo(buffer.Slice(0, count));

			return count;
		}

		public void CopyFrom(ReadOnlySpan<byte> buffer)
		{
			if (buffer.IsEmpty)
			{
				Length = 0;
				return;
			}

			if (buffer.Length <= m_data.Length)
			{
				buffer.CopyTo(m_data);
				Length = buffer.Length;
			}
			else
			{
				buffer.Slice(0, m_data.Length).CopyTo(m_data);
				Length = m_data.Length;
			}
		}

		#endregion

		#region Public static methods

		public static NetPacket Create(int length)
		{
			// Rent may hand back a larger array than asked for, so Length keeps the requested size
			// rather than the array's.
			return new NetPacket(ArrayPool<byte>.Shared.Rent(length), length);
		}

		#endregion

		#region Disposing

		public void Dispose(bool disposing)
		{
			if (m_data != null)
			{
				ArrayPool<byte>.Shared.Return(m_data);
			}
			// Nulling the field makes a second Dispose skip returning the array to the pool.
			m_data = null;
		}

		#endregion
	}
}
