// Stands in for the Windows API (Windows.Storage, Windows.Storage.Streams and the WinRT buffer extensions)
// on net10.0, doing only what the USB phone code needs: the file access mode of HidDevice.FromIdAsync, and
// IBuffer over a byte array with AsBuffer, GetByte and DataReader.ReadBytes.
namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read = 0,
        ReadWrite = 1,
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// A buffer of bytes (a HID report's data).
    /// </summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>
    /// An IBuffer over a byte array.
    /// </summary>
    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;

        public uint Length => (uint)Bytes.Length;
    }

    /// <summary>
    /// Reads a buffer's bytes in order.
    /// </summary>
    public sealed class DataReader : IDisposable
    {
        private readonly byte[] m_bytes;
        private int m_position;

        private DataReader(byte[] bytes)
        {
            m_bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

        /// <summary>
        /// Fills value with the next value.Length bytes; throws when fewer are left.
        /// </summary>
        public void ReadBytes(byte[] value)
        {
            if (m_bytes.Length - m_position < value.Length)
                throw new InvalidOperationException("The buffer has fewer bytes left than requested");
            Array.Copy(m_bytes, m_position, value, 0, value.Length);
            m_position += value.Length;
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);

        public static byte GetByte(this IBuffer source, uint byteOffset) => ((ByteBuffer)source).Bytes[byteOffset];
    }
}
