using System;

namespace DalteNo.Wrappers
{
    public interface IEventScheduler : IDisposable
    {
        event EventHandler ScheduledEvent;
        void Start(int intervalMs);
        void Stop();
    }
}
