using System;
using System.Globalization;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers
{
    /// <summary>
    /// Helper class for the functions invocations.
    /// </summary>
    public static class DateFunctionsHelper
    {
        /// <summary>
        /// Day counts are measured from midnight on 1 January 1900 at zero offset, so a value of
        /// 1.5 gives noon on 2 January 1900.
        /// </summary>
        private static readonly DateTimeOffset EpochDateTime = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Tries to convert a number into a <see cref="DateTimeOffset" />.
        /// </summary>
        /// <param name="daysFromEpoch">The number of days from the Epoch date (01/01/1900).</param>
        /// <param name="dateTime">Parameter to be used to return a value.</param>
        /// <returns>
        /// <see langword="true" /> if the conversion was performed successfully, <see langword="false" /> otherwise.
        /// </returns>
        public static bool TryConvertNumericToDateTime(decimal daysFromEpoch, out DateTimeOffset dateTime)
        {
            try
            {
                // Fractional days carry into the time of day; AddDays throws
                // ArgumentOutOfRangeException when the result falls outside the DateTimeOffset
                // range, which is reported as a failed conversion.
                dateTime = EpochDateTime.AddDays((double)daysFromEpoch);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                dateTime = DateTimeOffset.MinValue; // error
                return false;
            }
        }

        /// <summary>
        /// Tries to get the string representation of the fractions part of a time expression.
        /// </summary>
        /// <param name="fractions">The fractions.</param>
        /// <param name="precision">The precision.</param>
        /// <param name="parsedString">Parameter to be used to return a value.</param>
        /// <returns>A string with the fractional part.</returns>
        public static bool TryGetFractionalPart(int fractions, int precision, out string parsedString)
        {
            parsedString = null;

            // Precision is limited to 0 through 7 digits, which is the resolution of one tick.
            if (precision < 0 || precision > 7)
            {
                return false;
            }

            // Zero fractions at zero precision yield an empty string rather than a lone decimal
            // point.
            if (fractions == 0 && precision == 0)
            {
                parsedString = string.Empty;
            }
            else if (Convert.ToString(fractions).Length > precision)
            {
                return false;
            }
            else
            {
                // Left padding keeps the digits in place: fractions 5 at precision 3 give ".005".
                parsedString = "." + fractions.ToString().PadLeft(precision, '0');
            }

            return true;
        }

        /// <summary>
        /// Parses a date part into its enum representation.
        /// </summary>
        /// <param name="datePartParam">The date part as a string.</param>
        /// <returns>The date part in its enum representation. Returns <see cref="DateFunctionsDatePart.Unknown" /> if it cannot be parsed.</returns>
        public static DateFunctionsDatePart ParseDatePart(string datePartParam)
        {
            // Matching ignores case, so "YYYY" and "yyyy" both map to Year; a null argument throws
            // here.
            string datePart = datePartParam.ToLowerInvariant();

            switch (datePart)
            {
                case "year":
                case "yyyy":
                case "yy":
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
                case "y":
                case "dy":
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
                case "w":
                case "dw":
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

                case "tz":
                case "tzoffset":
                    return DateFunctionsDatePart.TZoffset;

                case "isowk":
                case "isoww":
                case "iso_week":
                    return DateFunctionsDatePart.IsoWeek;
            }

            // not a valid value, yield unknown
            return DateFunctionsDatePart.Unknown;
        }

        /// <summary>
        /// Returns time zone offset(sign, hour, minute) as a string for a given date.
        /// </summary>
        /// <param name="dateTime">Date object with time zone offset.</param>
        /// <returns>The Time Zone Offset string (sign, hour, minute).</returns>
        public static string GetTzOffsetForDate(DateTimeOffset dateTime)
        {
            int hours = default, minutes = default;
            var offset = dateTime.Offset;

            // A zero offset yields an empty string instead of "+00:00".
            if (offset != TimeSpan.Zero && offset.Ticks != 0)
            {
                string sign = offset < TimeSpan.Zero ? "-" : "+";
                // Hours and minutes are taken as absolute values because the sign is written
                // separately: an offset of -5:30 gives "-05:30".
                hours = Math.Abs(offset.Hours);
                minutes = Math.Abs(offset.Minutes);

                return string.Format("{0}{1:D2}:{2:D2}", sign, hours, minutes);
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the ordinal value of the week (1-53) in a year for a date.
        /// </summary>
        /// <param name="dateOffset">The date.</param>
        /// <returns>The ordinal value of the week number.</returns>
        public static int GetWeekNumberForDate(DateTimeOffset dateOffset)
        {
            // The week starts on Monday, and week 1 is the first week with at least four days in
            // the new year; the result depends on the calendar of the current culture.
            return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(dateOffset.DateTime, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        /// <summary>
        /// Gets the iso week number for date.
        /// </summary>
        /// <param name="dateTimeOffset">The date.</param>
        /// <returns>The ordinal value of the iso week number.</returns>
        /// <see href="https://en.wikipedia.org/wiki/ISO_week_date"/>
        public static int GetIsoWeekNumberForDate(DateTimeOffset dateTimeOffset)
        {
            // Move Monday to Wednesday forward by three days, so the date falls on Thursday or later in the same week.
            // Rule: The first week of the year is based on the first Thursday of the year.
            // Therefore, dates in January of some years really belong to the last week of the previous year

            var dateTime = dateTimeOffset.DateTime;
            var cal = CultureInfo.CurrentCulture.Calendar;
            DayOfWeek day = cal.GetDayOfWeek(dateTime);

            // Only Monday to Wednesday are moved. Thursday to Sunday already fall on or after the
            // Thursday of their own week.
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
            {
                dateTime = dateTime.AddDays(3);
            }

            return cal.GetWeekOfYear(dateTime, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
    }
}
