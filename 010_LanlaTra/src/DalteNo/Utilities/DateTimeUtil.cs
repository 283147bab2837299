using System;
using DalteNo.Logs;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Date time conversion utilities.
    /// </summary>
    public static class DateTimeUtil
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("DateTimeUtil");

        /// <summary>
        /// Timestamp in milliseconds
        /// </summary>
        private static readonly long epochMilliseconds = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks / TimeSpan.TicksPerMillisecond;

        /// <summary>
        /// Convert a date to an epoch timestamp in milliseconds.
        /// </summary>
        /// <param name="date">DateTime</param>
        /// <returns></returns>
        public static long ConvertToEpochTime(DateTime date)
        {
            // ToUniversalTime treats a DateTimeKind.Unspecified value as local time, so the same
            // wall-clock value gives different results on machines in different time zones.
            return ConvertUniversalTimeTicksToEpochTime(date.ToUniversalTime().Ticks);
        }

        /// <summary>
        /// Convert universal time ticks to an epoch timestamp in milliseconds.
        /// </summary>
        /// <param name="ticks">Universal timestamp in ticks</param>
        /// <returns></returns>
        public static long ConvertUniversalTimeTicksToEpochTime(long ticks)
        {
            // Integer division truncates sub-millisecond ticks before subtracting the epoch
            // offset; dates before 1970 give negative results.
            double timespan = (ticks / TimeSpan.TicksPerMillisecond) - epochMilliseconds;

            try
            {
                return Convert.ToInt64(timespan);
            }
            catch (OverflowException ex)
            {
                string message = string.Format("Overflow Converting to Java Epoch Time [{0}]", timespan);
                Logger.Error(ex, message);
                // Out-of-range values clamp to the nearest long limit rather than throwing, so
                // callers always get a number.
                return timespan > 0 ? long.MaxValue : long.MinValue;
            }
        }

        /// <summary>
        /// Convert a timestamp in epoch to DateTime
        /// </summary>
        /// <param name="epochTime">UTC epoch time in milliseconds</param>
        /// <returns>DateTime</returns>
        public static DateTime ConvertFromEpochTime(long epochTime)
        {
            // The result is always DateTimeKind.Utc; an epoch value whose ticks fall outside the
            // DateTime range throws ArgumentOutOfRangeException.
            return new DateTime((epochMilliseconds + epochTime) * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
        }
    }
}
