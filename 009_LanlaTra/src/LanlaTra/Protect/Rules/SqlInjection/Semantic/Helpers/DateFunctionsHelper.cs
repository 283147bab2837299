/*
 * Static helpers for evaluating SQL date functions on constant input: converting a day count from
 * a 1900-01-01 base into a date, formatting fractional seconds and time-zone offsets, mapping
 * date-part names and abbreviations to DateFunctionsDatePart, and computing week numbers. The
 * methods keep no state besides the fixed base date.
 */
using System;
using System.Globalization;
using DateTime = System.DateTime;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers
{
    public static class DateFunctionsHelper
    {
        private static readonly DateTimeOffset _baseDate =
            new DateTimeOffset(year: 1900, month: 01, day: 01,
                hour: 0, minute: 0, second: 0,
                TimeSpan.Zero);

        /// <summary>
        /// Fractional days are kept, so 1.5 gives 1900-01-02 12:00 and -1 gives 1899-12-31; a
        /// result outside the DateTimeOffset range makes AddDays throw, which becomes false with
        /// MinValue.
        /// </summary>
        public static bool TryConvertNumericToDateTime(decimal daysFromEpoch, out DateTimeOffset dateTime)
        {
            try
            {
                dateTime = _baseDate.AddDays((double) daysFromEpoch);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                dateTime = DateTimeOffset.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Formats fractions as a dot followed by exactly precision digits, padded with leading
        /// zeros: 5 at precision 3 gives .005. Precision outside 0 to 7 is rejected.
        /// </summary>
        public static bool TryGetFractionalPart(int fractions, int precision, out string parsedString)
        {
            if (precision < 0 || precision > 7)
            {
                parsedString = null;
                return false;
            }

            // Zero fractions at zero precision means no fractional part at all, so the result is
            // empty rather than a lone dot.
            if (fractions == 0 && precision == 0)
            {
                parsedString = string.Empty;
                return true;
            }

            // Digits that do not fit are rejected rather than truncated: 1234 at precision 3
            // fails, and any nonzero value at precision 0 fails too.
            if (Convert.ToString(fractions).Length > precision)
            {
                // malformed formatted time: hh:mm:ss.Precision
                parsedString = null;
                return false;
            }

            parsedString = "." + fractions.ToString().PadLeft(precision, paddingChar: '0');
            return true;
        }

        public static DateFunctionsDatePart ParseDatePart(string datePartParam)
        {
            // Matching ignores case, so YYYY and yyyy are the same; a null name throws here, and
            // unrecognized names map to Unknown instead of failing.
            string datePart = datePartParam.ToLowerInvariant();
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

        public static string GetTzOffsetForDate(DateTimeOffset dateTime)
        {
            var offset = dateTime.Offset;
            if (offset == TimeSpan.Zero || offset.Ticks == 0) // We know there's no offset: Zulu/UTC time
                return string.Empty;
            // Hours and minutes are taken as absolute values with the sign written once, so an
            // offset of minus 5 h 30 min formats as -05:30.
            var signal = offset < TimeSpan.Zero ? "-" : "+";
            var hours = Math.Abs(offset.Hours);
            var minutes = Math.Abs(offset.Minutes);
            return $"{signal}{hours:D2}:{minutes:D2}";
        }

        public static int GetWeekNumberForDate(DateTimeOffset dateOffset)
        {
            Calendar localCalendar = CultureInfo.CurrentCulture.Calendar;

            // Weeks start on Monday and week 1 is the first with at least four days in the year,
            // using the current culture's calendar and the clock date without its offset.
            return localCalendar.GetWeekOfYear(
                dateOffset.DateTime,
                CalendarWeekRule.FirstFourDayWeek,
                DayOfWeek.Monday);
        }

        public static int GetIsoWeekNumberForDate(DateTimeOffset dateTimeOffset)
        {
            DateTime date = dateTimeOffset.DateTime;
            Calendar localCalendar = CultureInfo.CurrentCulture.Calendar;
            DayOfWeek day = localCalendar.GetDayOfWeek(date);

            // Shifting Monday through Wednesday by three days stays inside the same Monday-based
            // week but can cross into January, so a Monday 31 December whose week mostly lies in
            // the new year counts as week 1 rather than 53.
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
            {
                date = date.AddDays(3);
            }

            return localCalendar.GetWeekOfYear(
                date,
                CalendarWeekRule.FirstFourDayWeek,
                DayOfWeek.Monday);
        }
    }
}
