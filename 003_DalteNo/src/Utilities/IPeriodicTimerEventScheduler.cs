/*
 * Disposable timer that raises ScheduledEvent at the millisecond interval given to Start.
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
