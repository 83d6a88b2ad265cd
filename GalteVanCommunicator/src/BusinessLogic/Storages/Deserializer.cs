using System;
using System.Text;

namespace GalteVan.Communicator.BusinessLogic.Storages
{
    /// <summary>
    /// Reads values sequentially from a span; after any read past the end IsValid stays false and
    /// every later read returns the default without advancing Index.
    /// </summary>
    public ref struct Deserializer
    {
        #region Fields

        private Span<byte> m_bytes;

        #endregion

        #region Construction

        /// <summary>
        ///     Creates a deserializer for the specified bytes.
        /// </summary>
        /// <param name="bytes">The bytes to deserialize. The bytes themselves are not modified.</param>
        public Deserializer(Span<byte> bytes)
        {
            m_bytes = bytes;
            Index = 0;
            IsValid = true;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets a value indicating whether the deserializer is in valid state.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        ///     Gets the current position in the bytes being deserialized.
        /// </summary>
        public int Index { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        ///     Gets an signed integer value of specified size by deserializing bytes from the underlying
        ///     array.
        /// </summary>
        /// <returns>The deserialized signed integer.</returns>
        public long GetLong()
        {
            const int size = 8;

            // The bounds check comes before the validity check, so an out-of-range read marks the
            // deserializer invalid even when it already was.
            if (Index + size > m_bytes.Length)
            {
                IsValid = false;
                return default(long);
            }

            if (IsValid)
            {
                // BitConverter uses the machine's byte order, so data must be written with the
                // same endianness.
                var result = BitConverter.ToInt64(m_bytes.Slice(Index, size));
                Index += size;
                return result;
            }

            return default(long);
        }


        /// <summary>
        ///     Gets an signed integer value of specified size by deserializing bytes from the underlying
        ///     array.
        /// </summary>
        /// <returns>The deserialized signed integer.</returns>
        public int GetInt()
        {
            const int size = 4;

            if (Index + size > m_bytes.Length)
            {
                IsValid = false;
                return default;
            }

            if (IsValid)
            {
                var result = BitConverter.ToInt32(m_bytes.Slice(Index, size));
                Index += size;
                return result;
            }

            return default;
        }

        /// <summary>
        ///     Gets a string by deserializing bytes from the underlying array.
        /// </summary>
        /// <returns>The deserialized string.</returns>
        public string GetString()
        {
            // The length prefix is a byte count, not a character count; UTF-16 uses 2 bytes per
            // char, so "ab" is stored as 4 followed by 4 bytes.
            var size = GetInt();

            if (IsValid)
            {
                // A negative size or one past the remaining bytes marks the deserializer invalid.
                if (size < 0 || size > m_bytes.Length - Index)
                {
                    IsValid = false;
                    return null;
                }

                if (IsValid)
                {
                    var result = Encoding.Unicode.GetString(m_bytes.Slice(Index, size));
                    Index += size;
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        ///     Gets an unsigned integer value of specified size by deserializing bytes from the underlying
        ///     array.
        /// </summary>
        /// <returns>The deserialized unsigned integer.</returns>
        public ushort GetUshort()
        {
            const int size = 2;

            if (Index + size > m_bytes.Length)
            {
                IsValid = false;
                return default;
            }

            if (IsValid)
            {
                var result = BitConverter.ToUInt16(m_bytes.Slice(Index, size));
                Index += size;
                return result;
            }

            return default;
        }

        /// <summary>
        ///     Gets an unsigned integer value of specified size by deserializing bytes from the underlying
        ///     array.
        /// </summary>
        /// <returns>The deserialized unsigned integer.</returns>
        public uint GetUint()
        {
            const int size = 4;

            if (Index + size > m_bytes.Length)
            {
                IsValid = false;
                return default;
            }

            if (IsValid)
            {
                var result = BitConverter.ToUInt32(m_bytes.Slice(Index, size));
                Index += size;
                return result;
            }

            return default;
        }

        /// <summary>
        ///     Gets an unsigned integer value of specified size by deserializing bytes from the underlying
        ///     array.
        /// </summary>
        /// <returns>The deserialized unsigned integer.</returns>
        public byte GetByte()
        {
            const int size = 1;

            if (Index + size > m_bytes.Length)
            {
                IsValid = false;
                return default;
            }

            if (IsValid)
            {
                var result = m_bytes[Index];
                Index += size;
                return result;
            }

            return default;
        }

        /// <summary>
        ///     Gets a boolean value by deserializing bytes from the underlying array.
        /// </summary>
        /// <returns>The deserialized boolean value.</returns>
        public bool GetBool()
        {
            const int size = 1;

            if (Index + size > m_bytes.Length)
            {
                IsValid = false;
                return default;
            }

            if (IsValid)
            {
                var result = (m_bytes[Index] != 0);
                Index += size;
                return result;
            }

            return default;
        }

        /// <summary>
        ///     Gets a DateTime value by deserializing bytes from the underlying array.
        /// </summary>
        /// <returns>The deserialized DateTime value.</returns>
        public DateTime GetDateTime()
        {
            // The value is a Windows file time in UTC; an invalid read returns 0, which gives 1
            // January 1601 UTC.
            return DateTime.FromFileTimeUtc(GetLong());
        }

        /// <summary>
        ///     Coppies specified number of bytes to destination span.
        /// </summary>
        /// <param name="destination">The destination span.</param>
        public void CopyToFixedSize(Span<byte> destination)
        {
            // Copies exactly destination.Length bytes; an empty destination copies nothing and
            // leaves Index unchanged.
            var size = destination.Length;

            if (Index + size > m_bytes.Length)
            {
                IsValid = false;
                return;
            }

            if (IsValid)
            {
                m_bytes.Slice(Index, destination.Length).CopyTo(destination);
                Index += size;
            }
        }

        #endregion
    }
}
