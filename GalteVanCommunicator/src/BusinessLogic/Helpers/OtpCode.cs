/*
 * Pulls a one-time code out of pasted text by keeping only ASCII digits, in order, up to LENGTH of
 * them.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.Helpers;

public static class OtpCode
{
   public const int LENGTH = 6;

   public static string Normalize(string value)
   {
      if (string.IsNullOrEmpty(value))
         return "";

      // The buffer is capped at the input length, so "12-34" gives "1234" and "a1b2c3d4e5f6g7"
      // stops at "123456".
      var buffer = new char[Math.Min(value.Length, LENGTH)];
      var length = 0;

      foreach (char ch in value)
      {
         if (ch >= '0' && ch <= '9')
         {
            buffer[length++] = ch;
            if (length == buffer.Length)
               break;
         }
      }

      return new string(buffer, 0, length);
   }
}
