/*
 * Exposes a read-only window of a given length over another stream, starting a given number of
 * bytes past the base stream's current position. The constructor moves the base stream to the
 * window start, by seeking or by reading and discarding bytes. Read caps each request at the bytes
 * left in the window, and Seek and Position turn window positions into relative moves of the base
 * stream. Disposing the window also disposes the base stream.
 */
using System;
using System.IO;

namespace GalteVan.Communicator.BusinessLogic.Streams
{
    /// <summary>
    /// Stream that provides sub-stream of the specific stream
    /// </summary>
    public class SubStream : Stream
    {
        private const int BUFFER_SIZE = 512;

        /// <summary>
        /// Position counted from the window start; it advances only by bytes actually read or
        /// through the Position setter.
        /// </summary>
        private long m_position;
        private readonly long m_length;
        private Stream m_baseStream;

        /// <summary>
        /// Creates new stream
        /// </summary>
        /// <param name="baseStream">Original stream</param>
        /// <param name="offset">Offset of the parrent stream in order to move to sub-stream start</param>
        /// <param name="length">Length of the sub-stream</param>
        public SubStream(Stream baseStream, long offset, long length)
        {
            if (baseStream == null)
                throw new ArgumentNullException("baseStream");
            if (!baseStream.CanRead)
                throw new ArgumentException("can't read base stream", "baseStream");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");

            m_baseStream = baseStream;
            m_length = length;

            // The offset is applied from where the base stream already is, not from its beginning.
            if (baseStream.CanSeek)
            {
                baseStream.Seek(offset, SeekOrigin.Current);
                return;
            }
            var buffer = new byte[BUFFER_SIZE];
            while (offset > 0)
            {
                // Without seeking, bytes are read into a scratch buffer and dropped in chunks of
                // at most 512, so an offset of 1300 reads 512, 512, then 276; if the base stream
                // ends first, the loop stops early.
                var read = baseStream.Read(buffer, 0, (offset < BUFFER_SIZE) ? (int)offset : BUFFER_SIZE);
                if (read <= 0)
                    break;
                offset -= read;
            }
        }

        /// <summary>
        /// Reads a sequence of bytes from the current stream and advances the position within the stream by the number bytes read
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count">Maximum number of bytes to be read from the current stream</param>
        /// <returns></returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_baseStream == null)
                return 0;

            // Example: length 100 and position 90 leave 10 bytes, so a request for 64 is cut to
            // 10, and at position 100 the method returns 0 as end of window.
            var rest = m_length - m_position;
            if (rest <= 0)
                return 0;
            if (rest < count)
                count = (int)rest;

            var read = m_baseStream.Read(buffer, offset, count);
            m_position += read;
            
            return read;
        }

        /// <summary>
        /// After disposal the base stream is null, so Length, Position and the Can properties
        /// report 0 or false.
        /// </summary>
        public override long Length { get { return ((m_baseStream == null) ? 0 : m_length); } }

        public override bool CanRead { get { return (m_baseStream?.CanRead ?? false); } }

        public override bool CanWrite { get { return (m_baseStream?.CanWrite ?? false); } }

        public override bool CanSeek { get { return (m_baseStream?.CanSeek ?? false); } }

        public override long Position 
        { 
            get { return ((m_baseStream == null) ? 0 : m_position); }
            set
            {
                // No need to continue
                if (m_position == value)
                    return;

                // Incorrect value
                if (value < 0 || value > m_length)
                    return;

                // The move is relative: going from 40 to 25 gives -15, which a seekable base
                // stream applies from its current position.
                var offset = value - m_position;
                if (m_baseStream.CanSeek)
                {
                    m_baseStream.Seek(offset, SeekOrigin.Current);
                }
                else // Perform forward reading
                {
                    var buffer = new byte[BUFFER_SIZE];
                    // Only forward moves can be emulated by reading; a backward move throws.
                    if (offset > 0)
                    {
                        while (offset > 0)
                        {
                            var read = m_baseStream.Read(buffer, 0, (offset < BUFFER_SIZE) ? (int)offset : BUFFER_SIZE);
                            if (read <= 0)
                                break;
                            offset -= read;
                        }
                    }
                    else
                    {
                        throw new NotSupportedException("Can't set position backwards on non-seekable stream");
                    }
                }
                m_position = value;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Begin is left unchanged, so the offset counts as absolute; on a 100-byte window,
            // Seek(-10, End) targets 90.
            switch (origin)
            {
                case SeekOrigin.Current:
                    offset += m_position;
                    break;
                case SeekOrigin.End:
                    offset += m_length;
                    break;
            }
            // The setter ignores targets outside 0 to length, so the returned value is the
            // position in effect, which may be unchanged.
            Position = offset;
            return Position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
            m_baseStream?.Flush();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException("Not implemented 'Write' in SubStream");
        }

        /// <summary>
        /// The window owns the base stream: it disposes it and then clears the reference so later
        /// disposal doesn't touch it again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);			
            if (disposing && m_baseStream != null)
            {
                try // Disposing will throw an exception when disposing stream multiple times
                {
                    m_baseStream.Dispose();
                }
                catch
                {
                }
                m_baseStream = null;
            }
        }
    }
}
