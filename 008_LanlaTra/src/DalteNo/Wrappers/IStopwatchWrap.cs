/*
 * Stopwatch wrapper that can be stopped and reports elapsed time two ways.
 */
using System;

namespace DalteNo.Wrappers
{
    public interface IStopwatchWrap
    {
        void Stop();

        long ElapsedMilliseconds { get; }

        TimeSpan Elapsed { get; }
    }
}
