/*
 * Raises ScheduledEvent repeatedly at a given interval; a PeriodicActionRunner drives it by
 * calling Raise. Each raise passes the same shared, empty ScheduledEventArgs instance. Stop only
 * halts the runner. Dispose also sets a cancel flag, so any later Raise call returns without
 * invoking handlers.
 */
using DalteNo.Utilities;
using System;

namespace DalteNo.Wrappers {
	public class PeriodicTimerEventScheduler : IEventScheduler, IPeriodicTimerEventScheduler {
		private int _intervalMs;
		private PeriodicActionRunner _periodicActionRunner;
		private bool _cancelled;
		private static ScheduledEventArgs ScheduledEventArgs = new ScheduledEventArgs();
		private event EventHandler _ScheduledEvent;
		private bool disposed;

		public event EventHandler ScheduledEvent {
			add { _ScheduledEvent += value; }
			remove { _ScheduledEvent -= value; }
		}

		public void Start(int intervalMs) {
			_intervalMs = intervalMs;
			_periodicActionRunner = new PeriodicActionRunner(Raise, intervalMs, true);
		}

		public void Stop() {
			_periodicActionRunner?.Stop();
		}

		private void Raise() {
			if (_cancelled) return;
			_ScheduledEvent?.Invoke(this, ScheduledEventArgs);
		}		

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (disposed)
				return;

			if (disposing) {
				_cancelled = true;
				_periodicActionRunner?.Dispose();
				_periodicActionRunner = null;
			}

			disposed = true;
		}
	}

	public class ScheduledEventArgs : EventArgs {

	}
}
