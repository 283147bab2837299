using System;

namespace DalteNo.Wrappers
{
    public interface IStopwatch
    {
        long ElapsedMilliseconds { get; }

        TimeSpan Elapsed { get; }
    }
}
