/*
 * Chains XOR over a buffer: each byte is XORed with the previous output byte plus a repeating mask
 * byte. TryUnXor undoes this by using the previous input byte as the chain value, so decoding
 * matches whenever both sides start from the same last value and mask position.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.Helpers;

public static class XorHelper
{
   /// <summary>
   /// Brief algorithm:
   /// 1) Xor data by last bytes
   /// 2) Xor data by mask
   /// </summary>
   ///<returns>Last Xored byte</returns>
   public static byte Xor(Span<byte> xorbuf, ReadOnlySpan<byte> xorMask, byte last = 0)
   {
      if (xorbuf.IsEmpty)
         return 0;

      var maskLength = xorMask.Length;
      for (var i = 0; i < xorbuf.Length; ++i)
      {
         // Only the low 8 bits of the sum survive the cast, so a last of 0xF0 plus a mask byte of
         // 0x20 gives 0x110 and acts as 0x10.
         last = xorbuf[i] = (byte)(xorbuf[i] ^ (last + xorMask[i % maskLength]));
      }
      return last;
   }

   public static void UnXor(Span<byte> data, ReadOnlySpan<byte> xorMask)
   {
      // Decoding in place works because each source byte is saved before its slot is overwritten.
      // The false result for empty data is ignored.
      TryUnXor(data, data, xorMask);
   }

   public static bool TryUnXor(ReadOnlySpan<byte> source, Span<byte> destination, ReadOnlySpan<byte> xorMask, ref byte last, int xorMaskOffset)
   {
      if (source.IsEmpty || destination.IsEmpty || xorMask.IsEmpty || source.Length != destination.Length)
         return false;

      var maskLength = xorMask.Length;
      for (var i = 0; i < source.Length; ++i)
      {
         var buf = source[i];
         // xorMaskOffset and the ref last value let a caller decode a stream chunk by chunk,
         // carrying on where the previous chunk stopped.
         destination[i] = (byte)(buf ^ (last + xorMask[(xorMaskOffset + i) % maskLength]));
         last = buf;
      }
      return true;
   }

   public static bool TryUnXor(ReadOnlySpan<byte> source, Span<byte> destination, ReadOnlySpan<byte> xorMask)
   {
      byte last = 0;
      return TryUnXor(source, destination, xorMask, ref last, 0);
   }
}
