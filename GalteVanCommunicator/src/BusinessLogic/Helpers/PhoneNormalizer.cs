using System.Linq;
using System.Text.RegularExpressions;

namespace GalteVan.Communicator.BusinessLogic.Helpers;

public static class PhoneNormalizer
{
   /// <summary>
   ///A phone number must have at least as many digits as defined by this constant to qualify as a phone number
   /// </summary>
   public const int PHONE_MIN_LENGHT = 3;

   /// <summary>
   /// Takes the first regex match with at least three characters, strips non-digits and restores a
   /// leading '+', e.g. "tel: +7 (495) 1" gives "+74951". The length check counts separators too,
   /// so a match like "1 2" qualifies.
   /// </summary>
   public static string NormalizePhone(string input)
   {
      if (string.IsNullOrEmpty(input))
         return "";

      MatchCollection numbers = m_phoneRegex.Matches(input);
      if (numbers.Count == 0)
         return "";

      string allNumbers = numbers.FirstOrDefault(m => m.Value.Length >= PHONE_MIN_LENGHT)?.Value ?? string.Empty;
      var hasPlus = allNumbers.StartsWith("+");

      string digitsOnly = m_digitsRegex.Replace(allNumbers, "");

      // A '+' is only restored when digits remain, so the result is never a bare "+".
      if (hasPlus && digitsOnly.Length > 0)
         digitsOnly = '+' + digitsOnly;

      return digitsOnly;
   }

   private static readonly Regex m_phoneRegex = new(@"(\+[()\d.\t -]{0,7}[\d.\t -]*)?\d[()\d.\t -]{0,7}[\d.\t -]*", RegexOptions.Compiled);
   private static readonly Regex m_digitsRegex = new(@"\D", RegexOptions.Compiled);
}
