/*
 * Rebuilds a byte stream from queued packets. Producers call Append, which enqueues a packet and
 * releases the semaphore once, and a consumer reads across packet boundaries through Read or
 * ReadAsync. m_currentBuffer and m_currentBufferOffset carry a partly read packet from one call to
 * the next. A packet is disposed as soon as all its bytes are consumed, and ReadAsync waits on the
 * semaphore whenever the queue runs dry before count bytes have arrived.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Communicator.MediaNetwork.Telephony
{
	internal class NetPacketBuffer : IDisposable
	{
		public readonly ConcurrentQueue<NetPacket> m_buffers;
		private readonly SemaphoreSlim m_semaphore;

		private NetPacket m_currentBuffer;
		private int m_currentBufferOffset;

		public NetPacketBuffer()
		{
			m_buffers = [];
			m_semaphore = new SemaphoreSlim(0, int.MaxValue);
		}

		~NetPacketBuffer()
		{
			Dispose(false);
		}

		#region Public Properties

		public ILogger Logger { get; set; }

		#endregion

		#region Public Methods

		public void Append(NetPacket packet)
		{
			m_buffers.Enqueue(packet);
			m_semaphore.Release();
		}

		public int Read(Span<byte> buffer, int bytesCount)
		{
			if (bytesCount <= 0)
			{
				return 0;
			}

			if (bytesCount > buffer.Length)
			{
				throw new ArgumentException($"Buffer length must equal or be greater than {bytesCount}", nameof(buffer));
			}

			int bytesRemaining = bytesCount;

			while (bytesRemaining > 0)
			{
				if (m_currentBuffer != null && m_currentBufferOffset >= m_currentBuffer.Length)
				{
					m_currentBuffer?.Dispose();
					m_currentBuffer = null;
				}

				if (m_currentBuffer == null)
				{
					if (!m_buffers.TryDequeue(out m_currentBuffer))
					{
						// With the queue empty, this returns the bytes copied so far: asking for
						// 10 with one 6-byte packet queued gives 10 - 4 = 6.
						return bytesCount - bytesRemaining;
					}

					m_currentBufferOffset = 0;
				}

				var writeCount = Math.Min(bytesRemaining, m_currentBuffer.Length - m_currentBufferOffset);
				// The slice starts after the bytes already copied in this call, so successive
				// packets land back to back in buffer.
				var writtenBytes = m_currentBuffer.CopyTo(m_currentBufferOffset, writeCount, buffer.Slice(bytesCount - bytesRemaining));

				m_currentBufferOffset += writtenBytes;
				bytesRemaining -= writtenBytes;

				if (m_currentBufferOffset >= m_currentBuffer.Length)
				{
					m_currentBuffer?.Dispose();
					m_currentBuffer = null;
				}
			}

			return bytesCount;
		}

		public async Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
		{
			int bytesCount = 0;

			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					// Each pass asks only for the bytes still missing and writes them after those
					// already received.
					bytesCount += Read(buffer.AsSpan(bytesCount), count - bytesCount);

					if (bytesCount >= count)
					{
						break;
					}

					// Each Append released one count, so this wakes once per appended packet.
					// Cancellation throws here and ends the loop with the partial total.
					await m_semaphore.WaitAsync(cancellationToken);
				}
				catch (OperationCanceledException)
				{
					break;
				}
				catch (Exception ex)
				{
					Logger?.LogError(ex, "Failed to read media packet");
				}
			}
			return bytesCount;
		}

		public void Clear()
		{
			m_buffers.Clear();

			m_currentBuffer = null;
			m_currentBufferOffset = 0;
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		#endregion

		#region Private Methods

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				foreach (var p in m_buffers)
				{
					p.Dispose();
				}
			}
			m_buffers.Clear();
		}

		#endregion
	}
}
