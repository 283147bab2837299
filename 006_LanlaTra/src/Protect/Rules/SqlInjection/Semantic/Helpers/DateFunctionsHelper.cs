using System;
using System.Globalization;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers
{
    public static class DateFunctionsHelper
    {
        /// <summary>
        /// Day zero for numeric-to-date conversion, 1900-01-01 UTC; e.g. 1 becomes 1900-01-02 and
        /// -1 becomes 1899-12-31.
        /// </summary>
        private static readonly DateTimeOffset EpochDateTime = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Returns false instead of throwing when the day count lands outside the range
        /// DateTimeOffset can represent.
        /// </summary>
        public static bool TryConvertNumericToDateTime(decimal daysFromEpoch, out DateTimeOffset dateTime)
        {
            try
            {
                dateTime = EpochDateTime.AddDays((double) daysFromEpoch);
                return true;
            }
            catch (ArgumentOutOfRangeException) // safety check
            {
                dateTime = DateTimeOffset.MinValue;
                return false;
            }
        }
        
        /// <summary>
        /// Builds the fractional-seconds suffix; precision must be 0 to 7, the seven digits
        /// DateTimeOffset ticks can hold.
        /// </summary>
        public static bool TryGetFractionalPart(int fractions, int precision, out string parsedString)
        {
            parsedString = null;
            if (precision < 0 || precision > 7)
            {
                return false;
            }

            // Zero fractions at zero precision give an empty suffix with no dot.
            if (fractions == 0 && precision == 0)
            {
                parsedString = string.Empty;
                return true;
            }

            // Rejects fractions with more digits than the precision allows, e.g. 1234 at precision
            // 3.
            if (Convert.ToString(fractions).Length > precision)
            {
                return false;
            }

            // Left-pads to the precision, e.g. 5 at precision 3 gives ".005".
            parsedString = "." + fractions.ToString().PadLeft(precision, '0');
            return true;
        }

        /// <summary>
        /// Maps a date-part name or abbreviation, in any case, to its enum; anything unrecognized
        /// returns Unknown rather than throwing.
        /// </summary>
        public static DateFunctionsDatePart ParseDatePart(string datePartParam)
        {
            // A null argument throws here before any matching.
            var datePart = datePartParam.ToLowerInvariant();
            switch (datePart)
            {
                case "year":
                case "yy":
                case "yyyy":
                    return DateFunctionsDatePart.Year;
                case "quarter":
                case "qq":
                case "q":
                    return DateFunctionsDatePart.Quarter;
                case "month":
                case "mm":
                case "m":
                    return DateFunctionsDatePart.Month;
                case "dayofyear":
                case "dy":
                case "y":
                    return DateFunctionsDatePart.DayofYear;
                case "day":
                case "dd":
                case "d":
                    return DateFunctionsDatePart.Day;
                case "week":
                case "wk":
                case "ww":
                    return DateFunctionsDatePart.Week;
                case "weekday":
                case "dw":
                case "w":
                    return DateFunctionsDatePart.WeekDay;
                case "hour":
                case "hh":
                    return DateFunctionsDatePart.Hour;
                case "minute":
                case "mi":
                case "n":
                    return DateFunctionsDatePart.Minute;
                case "second":
                case "ss":
                case "s":
                    return DateFunctionsDatePart.Second;
                case "millisecond":
                case "ms":
                    return DateFunctionsDatePart.Millisecond;
                case "microsecond":
                case "mcs":
                    return DateFunctionsDatePart.Microsecond;
                case "nanosecond":
                case "ns":
                    return DateFunctionsDatePart.Nanosecond;
                case "tzoffset":
                case "tz":
                    return DateFunctionsDatePart.TZoffset;
                case "iso_week":
                case "isowk":
                case "isoww":
                    return DateFunctionsDatePart.IsoWeek;
                default:
                    return DateFunctionsDatePart.Unknown;
            }
        }

        /// <summary>
        /// Formats the offset as "+hh:mm" or "-hh:mm", e.g. -5:30 gives "-05:30"; a zero offset
        /// gives an empty string.
        /// </summary>
        public static string GetTzOffsetForDate(DateTimeOffset dateTime)
        {
            var offset = dateTime.Offset;
            if (offset == TimeSpan.Zero || offset.Ticks == 0) 
                return string.Empty;

            // The sign is taken from the ticks and the parts are made absolute, so a negative
            // offset does not print as "--05:-30".
            var sign = offset.Ticks < 0 ? "-" : "+";
            var hours = Math.Abs(offset.Hours);
            var minutes = Math.Abs(offset.Minutes);
            return $"{sign}{hours:D2}:{minutes:D2}";
        }

        /// <summary>
        /// <see href="https://stackoverflow.com/questions/11154673/get-the-correct-week-number-of-a-given-date"/>
        /// </summary>
        public static int GetWeekNumberForDate(DateTimeOffset dateOffset)
        {
            // The result uses the current culture's calendar, so a machine with a non-Gregorian
            // culture may give different week numbers.
            return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(dateOffset.DateTime, CalendarWeekRule.FirstFourDayWeek,
                DayOfWeek.Monday);
        }

        /// <summary>
        /// WARNING: This is only based on the docs and may not be perfectly accurate.
        ///
        /// "ISO Week computes weeks according to definitions in the ISO 8601 norm. In ISO terms,
        /// weeks always start on Monday and the first week of a year begins at the Monday of the week that includes January 4."
        ///
        /// See: https://docs.microsoft.com/en-us/sql/t-sql/functions/datepart-transact-sql
        ///If the date falls in Monday, Tuesday or Wednesday, then that date is considered to belong that week 
        ///else that date is considered to belong to the next week. 
        ///So if Jan 1, 2018 is a Tuesday, it is considered to be in the 1st week of the year. 
        ///Similarly if Jan 1, 2019 is Friday then it is considered as a part of 52nd week.
        /// </summary>

        public static int GetIsoWeekNumberForDate(DateTimeOffset dateTimeOffset)
        {
            var date = dateTimeOffset.DateTime;
            var calendar = CultureInfo.CurrentCulture.Calendar;
            var dayOfWeek = calendar.GetDayOfWeek(date);
            // Dates from Monday to Wednesday are shifted three days forward before the week
            // lookup; other days are looked up unchanged.
            if (dayOfWeek >= DayOfWeek.Monday && dayOfWeek <= DayOfWeek.Wednesday)
            {
                date = date.AddDays(3);
            }

            return calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
    }
}
