using System;
using System.Globalization;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers
{
    /// <summary>
    /// Helper methods for date SQL functions
    /// </summary>
    public static class DateFunctionsHelper
    {
        /// <summary>
        /// DATEADD numeric values count days from this base at UTC, so zero maps to the first of
        /// January 1900.
        /// </summary>
        private static readonly DateTimeOffset EpochDateTime = new(1900, 01, 01, 00, 00, 00, TimeSpan.Zero);

        /// <summary>
        /// Converts a numeric representation from the DATEADD function into a DateTime
        /// </summary>
        /// <remarks>
        /// It's a sum function, so the date isn't required to be on a fixed measure. It could be days, months, years, etc.
        /// </remarks>
        /// <param name="daysFromEpoch">The number of days after epoch time</param>
        /// <param name="dateTime">The converted DateTime</param>
        /// <returns>False if the date is out of range</returns>
        public static bool TryConvertNumericToDateTime(decimal daysFromEpoch, out DateTimeOffset dateTime)
        {
            try
            {
                // Fractional days keep their time part, for example 1.5 gives 2 January 1900 at
                // 12:00 UTC.
                dateTime = EpochDateTime.AddDays((double)daysFromEpoch);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                // The out value must be set on failure, so it is set to the minimum date, and
                // callers should use it only when true is returned.
                dateTime = DateTimeOffset.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Functional interface for getting a string representation of a group of fractional digits.
        /// We have some functions with a fractional part.
        /// The function's output returns 7 digits, we cut it based on the <paramref name="precision"/> parameter.
        /// </summary>
        /// <remarks>
        /// For example:
        /// FractionalSeconds 7 with precision 7 = SECOND(0.1111111)
        /// FractionalSeconds 7 with precision 6 = SECOND(0.111111)
        /// FractionalSeconds 7 with precision 0 = SECOND(0)
        /// </remarks>
        public static bool TryGetFractionalPart(int fractions, int precision, out string parsedString)
        {
            parsedString = null;

            // precision is out of bounds
            if (precision < 0 || precision > 7)
            {
                return false;
            }

            // Avoid printing fractions when value is 0
            if (fractions == 0 && precision == 0)
            {
                // Zero with zero precision yields an empty string, so no lone decimal point is
                // printed.
                parsedString = string.Empty;
                return true;
            }

            // A value with more digits than the precision cannot be shown without truncation, so
            // it is rejected; for example 123 with precision 2.
            if (Convert.ToString(fractions).Length > precision)
            {
                // fractions are not as expected
                return false;
            }

            // Left padding keeps leading zeros, for example 5 with precision 3 gives ".005".
            parsedString = $".{fractions.ToString().PadLeft(precision, '0')}";

            return true;
        }
        public static DateFunctionsDatePart ParseDatePart(string datePartParam)
        {
            // Matching ignores case, and any unlisted abbreviation maps to Unknown instead of
            // throwing.
            return datePartParam.ToLowerInvariant() switch
            {
                "year" or "yyyy" or "yy" => DateFunctionsDatePart.Year,
                "quarter" or "qq" or "q" => DateFunctionsDatePart.Quarter,
                "month" or "mm" or "m" => DateFunctionsDatePart.Month,
                "dayofyear" or "dy" or "y" => DateFunctionsDatePart.DayofYear,
                "day" or "dd" or "d" => DateFunctionsDatePart.Day,
                "week" or "wk" or "ww" => DateFunctionsDatePart.Week,
                "weekday" or "dw" or "w" => DateFunctionsDatePart.WeekDay,
                "hour" or "hh" => DateFunctionsDatePart.Hour,
                "minute" or "mi" or "n" => DateFunctionsDatePart.Minute,
                "second" or "ss" or "s" => DateFunctionsDatePart.Second,
                "millisecond" or "ms" => DateFunctionsDatePart.Millisecond,
                "microsecond" or "mcs" => DateFunctionsDatePart.Microsecond,
                "nanosecond" or "ns" => DateFunctionsDatePart.Nanosecond,
                "tzoffset" or "tz" => DateFunctionsDatePart.TZoffset,
                "iso_week" or "isowk" or "isoww" => DateFunctionsDatePart.IsoWeek,
                _ => DateFunctionsDatePart.Unknown
            };
        }

        /// <summary>
        /// Gets a string representation of the timezone offset of a specific date
        /// Integer expression representing the value of the time zone offset (in minutes) of specified_date
        /// </summary>
        /// <param name="dateTime">The DateTimeOffset used to calculate the TZ offset</param>
        /// <returns>An string in the format of +06:00, +00:30, -03:15, -10:15</returns>
        public static string GetTzOffsetForDate(DateTimeOffset dateTime)
        {
            var timeOffset = dateTime.Offset;

            // A zero offset returns an empty string, so UTC values get no suffix.
            if (timeOffset == TimeSpan.Zero || timeOffset.Ticks == 0)
            {
                return string.Empty;
            }

            // It's not invariant because it will give use + or -, depending the input
            var signal = timeOffset < TimeSpan.Zero ? "-" : "+";
            // The sign is taken once from the whole span, and the parts are made absolute; for
            // example minus 3 hours 15 minutes gives "-03:15".
            var hours = Math.Abs(timeOffset.Hours);
            var minutes = Math.Abs(timeOffset.Minutes);

            return $"{signal}{hours:D2}:{minutes:D2}";
        }

        /// <summary>
        /// Calculates the week number for the given input
        /// </summary>
        /// <remarks>
        /// The maximum week numbers for a FirstFourDayWeek could be 52 or 53, depending the first day of the week
        /// </remarks>
        public static int GetWeekNumberForDate(DateTimeOffset dateOffset)
        {
            // The result uses the current culture's calendar, so it may differ between machines
            // with different cultures.
            var calendar = CultureInfo.CurrentCulture.Calendar;
            return calendar.GetWeekOfYear(dateOffset.DateTime, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        /// <summary>
        /// Calculates the week number for the given input, following the ISO 8601 convection
        /// </summary>
        /// <remarks>
        /// Calculating ISO 8601 is different. 
        /// The starting day of the week is not on a fixed moment
        /// Based on the first days of the year/month and the fact of how many days are before/after
        /// Fri Sat Sun -> 2018-01-01 -> W52
        /// Mon Tue Wed -> 2018-12-31 -> W 01
        /// More info at https://stackoverflow.com/questions/50080050/sql-server-20162017-datepart-iso-week-returns-wrong-value-when-year-ends-before
        /// </remarks>
        public static int GetIsoWeekNumberForDate(DateTimeOffset dateTimeOffset)
        {
            var dateTime = dateTimeOffset.DateTime;
            var calendar = CultureInfo.CurrentCulture.Calendar;

            var day = calendar.GetDayOfWeek(dateTime);

            // Moving Monday to Wednesday forward three days puts the date in the Thursday's week,
            // which sets the ISO year; for example Monday 2018-12-31 becomes 2019-01-03, week 1.
            if (day is >= DayOfWeek.Monday and <= DayOfWeek.Wednesday)
            {
                dateTime = dateTime.AddDays(3);
            }

            return calendar.GetWeekOfYear(dateTime, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
    }
}
