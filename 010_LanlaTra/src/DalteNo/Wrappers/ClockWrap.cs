/*
 * Returns the current time as a local or UTC DateTimeOffset, read fresh on every call.
 */
using System;

namespace DalteNo.Wrappers
{
    public class ClockWrap : IClockWrap
    {
        public DateTimeOffset Now()
        {
            return DateTimeOffset.Now;
        }

        public DateTimeOffset UtcNow()
        {
            return DateTimeOffset.UtcNow;
        }
    }
}
