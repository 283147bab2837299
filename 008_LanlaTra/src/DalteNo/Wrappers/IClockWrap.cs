/*
 * Clock abstraction giving the current time as local and UTC DateTimeOffset values.
 */
using System;

namespace DalteNo.Wrappers
{
    public interface IClockWrap
    {
        DateTimeOffset Now();
        DateTimeOffset UtcNow();
    }
}
