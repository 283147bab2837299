/*
 * Helpers for evaluating SQL date functions. They map numeric day counts onto a calendar from a
 * fixed epoch, format fractional seconds and time-zone offsets, parse date-part names and compute
 * week numbers. Each method is stateless and works only on its arguments.
 */
using System;
using System.Globalization;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers
{
    public static class DateFunctionsHelper
    {
        /// <summary>
        /// Day zero for numeric conversions, at UTC offset.
        /// </summary>
        private static readonly DateTimeOffset EpochDateTime = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public static bool TryConvertNumericToDateTime(decimal daysFromEpoch, out DateTimeOffset dateTime)
        {
            try
            {
                // Fractions of a day become time of day, so 1.5 gives the epoch plus one day and
                // twelve hours. Negative values go before the epoch.
                dateTime = EpochDateTime.AddDays((double)daysFromEpoch);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                // A result outside the DateTimeOffset range makes AddDays throw; in that case the
                // out value is MinValue.
                dateTime = DateTimeOffset.MinValue;
                return false;
            }
        }

        public static bool TryGetFractionalPart(int fractions, int precision, out string parsedString)
        {
            parsedString = null;

            if (precision < 0 || precision > 7)
                return false;

            if (fractions == 0 && precision == 0)
            {
                parsedString = String.Empty;
                return true;
            }

            // The digit count of fractions must fit in precision. For example, 12345 with
            // precision 3 fails, while 5 with precision 3 pads to ".005". A non-zero fraction with
            // precision 0 also fails.
            if (Convert.ToString(fractions).Length > precision)
                return false;

            parsedString = "." + fractions.ToString().PadLeft(precision, '0');

            return true;
        }

        public static DateFunctionsDatePart ParseDatePart(string datePartParam)
        {
            // Matching is case-insensitive, so "YY" and "yy" both give Year. A null argument
            // throws here.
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

                // Any name not listed, including an empty string, maps to Unknown rather than
                // throwing.
                default:
                    return DateFunctionsDatePart.Unknown;
            }
        }

        public static string GetTzOffsetForDate(DateTimeOffset dateTime)
        {
            var timespan = dateTime.Offset;
            // A zero offset gives an empty string instead of "+00:00".
            if (timespan == TimeSpan.Zero || timespan.Ticks == 0)
                return String.Empty;

            string signal = timespan.Hours < 0 ? "-" : "+";
            int hours = Math.Abs(timespan.Hours);
            int minutes = Math.Abs(timespan.Minutes);

            // Hours and minutes are written as two-digit absolute values after the sign, so an
            // offset of five hours thirty minutes gives "+05:30".
            return String.Format("{0}{1:D2}:{2:D2}", signal, hours, minutes);
        }

        public static int GetWeekNumberForDate(DateTimeOffset dateOffset)
        {
            // Uses the clock time of the offset, not UTC, and the current culture's calendar.
            // Weeks start on Monday, and week one is the first week with at least four days in the
            // new year.
            return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(dateOffset.DateTime, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        public static int GetIsoWeekNumberForDate(DateTimeOffset dateTimeOffset)
        {
            var dateTime = dateTimeOffset.DateTime;
            var currentCulture = CultureInfo.CurrentCulture.Calendar;

            var dayOfWeek = currentCulture.GetDayOfWeek(dateTime);
            if (dayOfWeek >= DayOfWeek.Monday && dayOfWeek <= DayOfWeek.Wednesday)
            {
                // Moving Monday through Wednesday forward three days lands them on Thursday
                // through Saturday of the same week. The count then follows the year that week's
                // Thursday belongs to, so a Monday at the end of a year whose Thursday falls in
                // the next year gets week 1.
                dateTime = dateTime.AddDays(3);
            }
            return currentCulture.GetWeekOfYear(dateTime, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);  // Return the week of our adjusted day
        }
    }
}
