/*
 * Raises ScheduledEvent at a fixed interval by giving TimeElapsed to a PeriodicActionRunner that
 * Start creates. Stop halts that runner but keeps it. Dispose sets a stopping flag, then disposes
 * and clears the runner, so later ticks raise nothing.
 */
using DalteNo.Utilities;
using System;

namespace DalteNo.IO
{
    public interface IEventScheduler : IDisposable
    {
        void Start(int intervalMs);
        void Stop();
        event EventHandler ScheduledEvent;
    }

    public class ScheduledEventArgs : EventArgs
    {
    }

    public class PeriodicTimerEventScheduler : IEventScheduler, IPeriodicTimerEventScheduler
    {
        /// <summary>
        /// One static, empty instance is passed on every tick by every scheduler, so no arguments
        /// object is allocated per event.
        /// </summary>
        private static ScheduledEventArgs _scheduledEventArgs = new ScheduledEventArgs();
        private int _intervalMs;
        private PeriodicActionRunner _periodicEventTimer;
        private bool _isStopping;
        private bool _disposed;

        public event EventHandler ScheduledEvent;

        public void Start(int intervalMs)
        {
            _intervalMs = intervalMs;
            _periodicEventTimer = new PeriodicActionRunner(TimeElapsed, intervalMs, true);
        }

        public void Stop()
        {
            _periodicEventTimer?.Stop();
        }

        private void TimeElapsed()
        {
            // This flag is set only by Dispose; once it is set, any further tick returns without
            // calling handlers.
            if (_isStopping)
                return;

            ScheduledEvent?.Invoke(this, _scheduledEventArgs);
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _isStopping = true;

                _periodicEventTimer?.Dispose();
                _periodicEventTimer = null;
            }

            _disposed = true;
        }
        #endregion
    }
}
