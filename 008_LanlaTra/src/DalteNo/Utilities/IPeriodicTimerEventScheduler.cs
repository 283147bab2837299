/*
 * Disposable scheduler that Start arms with a millisecond interval and that raises ScheduledEvent.
 */
using System;

namespace DalteNo.Utilities
{
    public interface IPeriodicTimerEventScheduler : IDisposable
    {
        void Start(int intervalMs);
        void Stop();
        event EventHandler ScheduledEvent;
    }
}
