using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Codecs
{
    /// <summary>
    /// The SpeexBits struct of libspeex (speex_bits.h), passed by reference to the native bit-stream
    /// functions, so its layout must match the C one field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SpeexBits
    {
        /// <summary>
        /// "raw" data
        /// </summary>
        public IntPtr chars;

        /// <summary>
        /// Total number of bits stored in the stream
        /// </summary>
        public int nbBits;

        /// <summary>
        /// Position of the byte "cursor"
        /// </summary>
        public int charPtr;

        /// <summary>
        /// Position of the bit "cursor" within the current char
        /// </summary>
        public int bitPtr;

        /// <summary>
        /// Does the struct "own" the "raw" buffer (member "chars")
        /// </summary>
        public int owner;

        /// <summary>
        /// Set to one if we try to read past the valid data
        /// </summary>
        public int overflow;

        /// <summary>
        /// Allocated size for buffer
        /// </summary>
        public int buf_size;

        /// <summary>
        /// Reserved for future use
        /// </summary>
        public int reserved1;

        /// <summary>
        /// Reserved for future use
        /// </summary>
        public IntPtr reserved2;
    }
}
