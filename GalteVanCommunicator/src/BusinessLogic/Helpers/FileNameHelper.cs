/*
 * Turns arbitrary text into a usable file name by replacing every character the platform forbids
 * in file names with an underscore and then trimming, falling back to "attachment" when nothing
 * usable remains.
 */
using System.IO;
using System.Text;

namespace GalteVan.Communicator.BusinessLogic.Helpers;

public static class FileNameHelper
{
   public static string GetSafeFileName(string fileName)
   {
      if (string.IsNullOrWhiteSpace(fileName))
      {
         return DEFAULT_FILE_NAME;
      }

      var safeFileName = new StringBuilder(fileName.Length);
      foreach (char character in fileName)
      {
         safeFileName.Append(IsInvalidFileNameChar(character) ? INVALID_FILE_NAME_CHAR_REPLACEMENT : character);
      }

      // Trailing dots are cut after trimming, so "report..." becomes "report", and a name made
      // only of dots, such as "...", ends up empty and gets the default.
      string result = safeFileName.ToString().Trim().TrimEnd('.');
      return string.IsNullOrWhiteSpace(result) ? DEFAULT_FILE_NAME : result;
   }

   private static bool IsInvalidFileNameChar(char character)
   {
      return Array.IndexOf(Path.GetInvalidFileNameChars(), character) >= 0;
   }

   private const char INVALID_FILE_NAME_CHAR_REPLACEMENT = '_';
   private const string DEFAULT_FILE_NAME = "attachment";
}
