/*
 * HexToByteArray reads pairs of hex characters straight from the pinned string through pointers
 * and returns null instead of throwing on any bad input. Both ToHexStringUpper overloads write
 * each byte as two uppercase digits, one for a whole array and one for at most a given count taken
 * from any byte sequence.
 */
using System.Text;

namespace GalteVan.Communicator.BusinessLogic.Helpers;

/// <summary>
/// Converts bytes to and from hexadecimal strings. Within each byte, the most significant (MSB)
/// hexadecimal digit is processed before the least significant (LSB) digit.
/// </summary>
public static class StringExtensions
{
   private static readonly uint[] m_HexLookupUpper = new uint[256];

   public static unsafe byte[] HexToByteArray(this string value, int index = 0, int count = 0)
   {
      if (string.IsNullOrEmpty(value))
         return null;

      // A count of 0 means "to the end of the string". For example, "0A1B" at index 0 gives a
      // count of 4 and the bytes 0x0A and 0x1B. An explicit count longer than what remains after
      // index yields null.
      if (count == 0)
         count = value.Length - index;
      else if (value.Length - index < count)
         return null;

      // Every byte needs two characters, so an odd count yields null, and so does a count that is
      // zero or negative, which happens when index lies past the end.
      if (count <= 0 || (count % 2) != 0)
         return null;

      byte[] array = new byte[count / 2];
      fixed (byte* destination = array)
      {
         fixed (char* valuePointer = value)
         {
            char* vpointer = valuePointer + index;
            byte* dpointer = destination;
            for (int i = 0; i < array.Length; ++i)
            {
               byte temp;
               char ch = *vpointer++;
               // The first character of a pair is the high nibble: 'B' is 11, which shifted left
               // by 4 gives 0xB0.
               if (ch >= '0' && ch <= '9')
                  temp = (byte)((ch - 48) << 4);
               else if (ch >= 'a' && ch <= 'f')
                  temp = (byte)((ch - 97 + 10) << 4);
               else if (ch >= 'A' && ch <= 'F')
                  temp = (byte)((ch - 65 + 10) << 4);
               else
                  return null;

               // The second character is added as the low nibble, so "B3" becomes 0xB0 + 3 = 0xB3.
               // Any non-hex character discards the partial output and returns null.
               ch = *vpointer++;
               if (ch >= '0' && ch <= '9')
                  temp += (byte)(ch - 48);
               else if (ch >= 'a' && ch <= 'f')
                  temp += (byte)(ch - 97 + 10);
               else if (ch >= 'A' && ch <= 'F')
                  temp += (byte)(ch - 65 + 10);
               else
                  return null;

               *dpointer++ = temp;
            }
         }
      }
      return array;
   }

   public static string ToHexStringUpper(this byte[] array)
   {
      var sb = new StringBuilder(array.Length*2);
      foreach (byte b in array)
      {
         sb.AppendFormat("{0:X2}", b);
      }
      return sb.ToString();
   }

   public static string ToHexStringUpper(this IEnumerable<byte> array, int length)
   {
      var sb = new StringBuilder(length * 2);
      foreach (byte b in array)
      {
         // Output stops after length bytes, a shorter sequence simply gives fewer characters, and
         // a length of 0 gives an empty string.
         if (length == 0)
            break;
         sb.AppendFormat("{0:X2}", b);
         --length;
      }
      return sb.ToString();
   }
}
