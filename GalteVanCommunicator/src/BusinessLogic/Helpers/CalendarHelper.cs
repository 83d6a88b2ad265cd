/*
 * Formats dates and times as display text: English month names, a long English date, a chat
 * timestamp labelled Today or Yesterday, and a "last seen" phrase. The last-seen path can start
 * from a string holding a Windows file time, which is parsed to UTC, converted to local time and
 * sorted into just now, minutes or hours on the same day, Yesterday, or a full date and time.
 */
using System;
using System.Globalization;
using System.Linq;


namespace GalteVan.Communicator.BusinessLogic.Helpers
{
    public static class CalendarHelper
    {
        /// <summary>
        /// Both arrays are read at index month - 1, so 1 maps to January and 12 to December.
        /// </summary>
        private static readonly string[] m_months = new[]
               {
            "January",
            "February",
            "March",
            "April",
            "May",
            "June",
            "July",
            "August",
            "September",
            "October",
            "November",
            "December",
        };

        private static readonly string[] m_shortMonths = new[]
               {
            "Jan",
            "Feb",
            "Mar",
            "Apr",
            "May",
            "Jun",
            "Jul",
            "Aug",
            "Sep",
            "Oct",
            "Nov",
            "Dec",
        };

        public static string GetMonth(int month)
        {
            // Months outside 1 to 12, such as 0 or 13, give an empty string instead of throwing.
            if (month < 1 || month > m_months.Length)
                return string.Empty;

            return m_months[month - 1];
        }

        public static string GetShortMonth(int month)
        {
            if (month < 1 || month > m_shortMonths.Length)
                return string.Empty;

            return m_shortMonths[month - 1];
        }

        public static string GetLongDateEnglishString(DateTime dateTime)
        {
            // DayOfWeek prints its enum name, which is English whatever the current culture.
            return $"{dateTime.DayOfWeek}, {GetMonth(dateTime.Month)} {dateTime.Day}, {dateTime.Year}";
        }

        public static string GetTimeString(DateTime chatCreatedAt)
        {
            var now = DateTime.UtcNow;
            // The day gap uses the date part of DateTime.UtcNow and of the input as given, before
            // the local conversion, so for a UTC input Today and Yesterday follow UTC midnight
            // while the printed time is local; a gap of 2 or more, or a negative one, prints the
            // full date.
            var days = (now.Date - chatCreatedAt.Date).Days;
            var localTime = chatCreatedAt.ToLocalTime();

            return days switch
            {
                0 => $"Today {localTime:HH:mm}",
                1 => $"Yesterday {localTime:HH:mm}",
                _ => $"{GetLongDateEnglishString(localTime)} {localTime:HH:mm}",
            };
        }

        public static string? GetLastSeenString(string? lastActivity)
        {
            if (!TryParseServerFileTime(lastActivity, out var lastActivityUtc))
                return null;

            return GetLastSeenString(lastActivityUtc);
        }

        public static string? GetLastSeenString(DateTime activityUtc)
        {
            if (activityUtc == DateTime.MinValue)
                return null;

            // Unlike GetTimeString, this compares local dates, so Yesterday here means the
            // previous local calendar day.
            var activity = activityUtc.ToLocalTime();
            var now = DateTime.Now;

            var age = now - activity;
            if (age < TimeSpan.Zero)
                age = TimeSpan.Zero; // clock skew / будущее время — считаем "just now"

            // Same day → относительный формат
            if (activity.Date == now.Date)
            {
                if (age < TimeSpan.FromMinutes(1))
                    return "last seen just now";

                if (age < TimeSpan.FromHours(1))
                {
                    // Rounding can reach the hour mark: an age of 59.6 minutes prints "60 min
                    // ago".
                    var mins = Math.Max(1, (int)Math.Round(age.TotalMinutes));
                    return $"last seen {mins} min ago";
                }

                // Math.Round rounds halves to even, so 1.5 hours prints "2 hours ago" and 2.5
                // hours prints "2 hours ago" as well.
                var hours = Math.Max(1, (int)Math.Round(age.TotalHours));
                return $"last seen {hours} {(hours == 1 ? "hour" : "hours")} ago";
            }

            // Yesterday
            if (activity.Date == now.Date.AddDays(-1))
            {
                // The "t" and "g" patterns follow the current culture, so times and dates are
                // localized although the surrounding words are English.
                return $"last seen Yesterday {activity.ToString("t", CultureInfo.CurrentCulture)}";
            }

            // Older — абсолютная дата-время
            return $"last seen {activity.ToString("g", CultureInfo.CurrentCulture)}";
        }

        /// <summary>
        /// Null, blank, non-numeric and zero values fail; a number that FromFileTimeUtc rejects,
        /// such as a negative one, is caught and also fails.
        /// </summary>
        private static bool TryParseServerFileTime(string? value, out DateTime activityUtc)
        {
            activityUtc = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;
            long longValue;
            if (!long.TryParse(value, out longValue))
                return false;

            if (longValue == 0)
                return false;

            try
            {
                activityUtc = DateTime.FromFileTimeUtc(longValue);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }
}
