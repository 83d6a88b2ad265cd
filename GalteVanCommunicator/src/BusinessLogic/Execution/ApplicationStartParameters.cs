/*
 * Turns a launch link into an action, an object tid and an optional phone number for the twx and
 * tel schemes.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.Execution
{
    public static class ApplicationStartParameters
    {
        /// <summary>
        /// Parses launch links. "twx:##42" returns (GalteVan, 42, null), and "tel:123" returns
        /// (Telephone, 0, "123"). Empty, unknown or malformed input returns (None, 0, null).
        /// </summary>
        public static (ApplicationOpenLinkSchema action, long objectTid, string? phoneNumberToCall) Parse(string link)
        {
            if (string.IsNullOrWhiteSpace(link))
                return (ApplicationOpenLinkSchema.None, 0, null);
            // Splitting on every colon means a link with more than one colon, such as
            // "tel:+1:555", has three parts and returns None. Scheme matching is case-sensitive,
            // so "TEL:123" also returns None.
            var twxParts = link.Split(":");
            if (twxParts.Length != 2 || string.IsNullOrWhiteSpace(twxParts[0]) ||
                string.IsNullOrWhiteSpace(twxParts[1]))
                return (ApplicationOpenLinkSchema.None, 0, null);
            if (twxParts[0] == "twx")
            {
                if (!twxParts[1].StartsWith("##"))
                    return (ApplicationOpenLinkSchema.None, 0, null);
                // "twx:##0", "twx:##-5" and "twx:##abc" all return None; only positive tids pass.
                if (!long.TryParse(twxParts[1].Substring(2), out long userTid) || userTid <= 0)
                    return (ApplicationOpenLinkSchema.None, 0, null);
                return (ApplicationOpenLinkSchema.GalteVan, userTid, null);
            }
            // The number is returned as given, without checking its characters.
            if (twxParts[0] == "tel")
                return (ApplicationOpenLinkSchema.Telephone, 0, twxParts[1]);
            return (ApplicationOpenLinkSchema.None, 0, null);
        }
    }
}
