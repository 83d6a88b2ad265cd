using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;

namespace GalteVan.Communicator.Sound.Buffers
{
    /// <summary>
    /// Reference implementation of a circular buffer stream supporting an append and consume model.
    /// </summary>
    /// <remarks>
    /// There are other models that could also be adopted inserting additional code in the append method
    /// to resize the underlying buffer.
    /// </remarks>
    public class CircularBuffer : IMediaBuffer, IDisposable
    {
        /// <summary>
        /// This is a static pool keyed by capacity. Disposed buffers are queued here and reused by
        /// later instances of the same size.
        /// </summary>
        private static readonly Dictionary<int, Queue<byte[]>> m_pool = new(5);
        private readonly object m_appendLock;
        private readonly object m_readLock;

        private byte[]? m_buffer;
        private int m_firstIndex;
        private int m_lastIndex;
        private int m_count;

        /// <summary>
        /// Create a new instance of the class with an internal default capacity of 128k bytes.
        /// </summary>
        /// <param name="capacity">Capacity</param>
        public CircularBuffer(int capacity = 128 * 1024)
        {
            this.m_appendLock = new object();
            this.m_readLock = new object();
            this.Capacity = capacity;

            lock (m_pool)
            {
                // A pooled array is reused when one is queued for this capacity; otherwise a new
                // pinned array is allocated below.
                if (m_pool.TryGetValue(capacity, out Queue<byte[]>? pool) && !pool.TryDequeue(out m_buffer))
                {
                    m_buffer = null;
                }
            }

            if (m_buffer == null)
            {
                // The array is pinned, so its address stays fixed for its lifetime.
                m_buffer = GC.AllocateArray<byte>(capacity, true);
            }
        }

        /// <summary>
        /// Gives you the total size of the circular buffer.
        /// </summary>
        public int Capacity { get; }

        /// <summary>
        /// Count of currently held data in the stream.
        /// </summary>
        public int Count => this.m_count;

        /// <summary>
        /// Method to append a single frame into the current
        /// stream.
        /// </summary>
        /// <param name="data">MediaFrame holding the required data.</param>
        public void Append(ReadOnlySpan<byte> data)
        {
            // Ignore empty appends
            if (data.Length <= 0)
            {
                return;
            }

            // Data must be strictly smaller than the capacity, so a single append never overwrites
            // itself.
            if (data.Length >= Capacity)
            {
                throw new ArgumentException($"Trying to add {data.Length} bytes to a circular buffer with {Capacity} capacity");
            }

            // The array is captured once, so a concurrent Dispose that clears the field does not
            // affect this write.
            var buffer = m_buffer;
            if (buffer == null)
            {
                return;
            }

            lock (m_appendLock)
            {
                // The first line is from current position to the end of the array
                var firstLength = Math.Min(Capacity - m_lastIndex, data.Length);
                if (firstLength > 0)
                {
                    data.Slice(0, firstLength).CopyTo(
                        buffer.AsSpan(m_lastIndex));
                    m_lastIndex += firstLength;
                }

                // If there are any remaining bytes, rotate around and copy them in
                // starting from the index 0.
                if (firstLength != data.Length)
                {
                    var remainingLength = data.Length - firstLength;
                    data.Slice(firstLength).CopyTo(buffer);
                    m_lastIndex = remainingLength;
                }

                // When appends outrun reads, the count saturates at capacity, and the read index
                // is moved to the oldest byte that was not overwritten.
                if (m_count + data.Length > Capacity)
                {
                    m_firstIndex = m_lastIndex % Capacity;
                }
                m_count = Math.Min(Capacity, m_count + data.Length);
            }
        }

        /// <summary>
        /// Clears the position and buffered data.
        /// </summary>
        public void Clear()
        {
            // These fields are reset without either lock, so a concurrent Append or Read can
            // interleave with the reset.
            m_firstIndex = 0;
            m_lastIndex = 0;
            m_count = 0;
        }

        /// <inheritdoc />
        public int Read(Span<byte> buffer)
        {
            if (m_buffer is null)
            {
                return 0;
            }

            if (buffer.Length <= 0)
            {
                return 0;
            }

            lock (m_readLock)
            {
                return ReadInternal(buffer);
            }
        }

        /// <summary>
        /// Spins until the whole span is filled. It returns false on cancellation or disposal, and
        /// true at once for an empty span.
        /// </summary>
        public bool ReadExactly(Span<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (m_buffer is null)
            {
                return false;
            }

            if (buffer.Length <= 0)
            {
                return true;
            }

            lock (m_readLock)
            {
                var readTotal = 0;
                var spinner = new SpinWait();
                while (true)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    if (m_buffer is null)
                    {
                        return false;
                    }

                    // Each pass reads into the part of the span that is still unfilled.
                    var read = ReadInternal(buffer[readTotal..]);

                    readTotal += read;

                    if (readTotal == buffer.Length)
                    {
                        break;
                    }

                    spinner.SpinOnce();
                }
            }

            return true;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The exchange makes sure only one caller returns the array to the pool.
            var buffer = Interlocked.Exchange(ref m_buffer, null);
            if (buffer is null)
            {
                return;
            }

            // Makes sure Append has finished, even if it's a lock now, it may replace to a lock free solution
            Monitor.Enter(m_appendLock);
            Monitor.Exit(m_appendLock);

            lock (m_pool)
            {
                if (!m_pool.TryGetValue(Capacity, out Queue<byte[]>? pool))
                {
                    pool = new Queue<byte[]>(4);
                    m_pool[Capacity] = pool;
                }
                pool.Enqueue(buffer);
            }
        }

        private int ReadInternal(Span<byte> destination)
        {
            if (m_count <= 0)
            {
                return 0;
            }

            lock (m_appendLock)
            {
                // Reads take the append lock too, so the indexes and count change atomically with
                // respect to appends.
                var remove = Math.Min(destination.Length, m_count);

                var buffer = m_buffer;

                if (buffer is null)
                {
                    return 0;
                }

                // When the read reaches or passes the end of the array, it is split in two and the
                // index wraps. For example, with capacity 10, first 8 and remove 4, it copies 2
                // then 2, and first becomes 2.
                if (m_firstIndex + remove < Capacity)
                {
                    buffer.AsSpan(m_firstIndex, remove).CopyTo(destination);
                    m_firstIndex += remove;
                }
                else
                {
                    var firstLength = Capacity - m_firstIndex;
                    buffer.AsSpan(m_firstIndex).CopyTo(destination);
                    buffer.AsSpan(0, remove - firstLength).CopyTo(destination[firstLength..]);
                    m_firstIndex = m_firstIndex + remove - Capacity;
                }

                m_count = Math.Max(0, m_count - remove);

                return remove;
            }
        }
    }
}
