/*
 * Disposable timer contract: Start takes an interval in milliseconds, Stop halts it, and
 * ScheduledEvent is the event it raises.
 */
using System;

namespace DalteNo.Wrappers
{
	public interface IEventScheduler : IDisposable
	{
		void Start(int intervalMs);
		void Stop();
		event EventHandler ScheduledEvent;
	}
}
