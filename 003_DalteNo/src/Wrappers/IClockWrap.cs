/*
 * Supplies the current time, in local time or UTC, behind an injectable interface.
 */
using System;

namespace DalteNo.Wrappers
{
    public interface IClockWrap
    {
        DateTimeOffset Now();
        DateTimeOffset NowUtc();
    }
}
