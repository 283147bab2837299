/*
 * Converts between DateTime values and milliseconds since the Unix epoch, working in whole
 * milliseconds.
 */
using DalteNo.Logs;
using System;

namespace DalteNo.Utilities
{
    public static class DateTimeUtil
    {
        private const long TicksInMillisecond = 10000;

        public static long ConvertToEpochTime(DateTime date)
        {
            return ConvertUniversalTimeTicksToEpochTime(date.ToUniversalTime().Ticks);
        }

        public static long ConvertUniversalTimeTicksToEpochTime(long ticks)
        {
            // Integer division drops sub-millisecond ticks before the offset is subtracted; for
            // example, 15000 ticks becomes 1 ms.
            double msAboveEpoch = ((ticks/TicksInMillisecond) - JavaEpochTimeOffset);
            try
            {
                return Convert.ToInt64(msAboveEpoch);
            }
            catch (OverflowException)
            {
                Logging.LogError($"Overflow Converting to Java Epoch Time [{msAboveEpoch}]");
                // On overflow the result is clamped to the long extreme with the same sign.
                return msAboveEpoch > 0 ? long.MaxValue : long.MinValue;
            }
        }

        /// <summary>
        /// The epoch in milliseconds counted from DateTime's year-one origin, the same unit as the
        /// tick quotient above.
        /// </summary>
        private static readonly long JavaEpochTimeOffset = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks / 10000;

        public static DateTime ConvertFromEpochTime(long epochTime)
        {
            // Adds the offset back and scales milliseconds to ticks; results outside DateTime's
            // range make the constructor throw.
            return new DateTime(((JavaEpochTimeOffset + epochTime) * TicksInMillisecond), DateTimeKind.Utc);
        }
    }
}
