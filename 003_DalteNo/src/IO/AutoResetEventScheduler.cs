/*
 * Raises ScheduledEvent on thread-pool threads at a fixed interval by waiting, once per
 * registration, on an AutoResetEvent that only Dispose ever signals, so each wait times out after
 * the interval. Each callback raises the event on timeout and then registers the next one-shot
 * wait, forming a chain. Start must run first; Stop and Dispose set the stopping flag and
 * unregister the pending wait.
 */
using System;
using System.Threading;
using DalteNo.Wrappers;

namespace DalteNo.IO
{
    public class AutoResetEventScheduler : IEventScheduler, IDisposable
    {
        public event EventHandler ScheduledEvent
        {
            add { _scheduledEvent += value; }
            remove { _scheduledEvent -= value; }
        }
        /// <summary>
        /// One static args instance is passed to every handler of every scheduler.
        /// </summary>
        private static ScheduledEventArgs _scheduledEventArgs = new ScheduledEventArgs();
        private event EventHandler _scheduledEvent;
        private int _intervalMs;
        private bool _isStopping;
        private AutoResetEvent _autoResetEvent;
        private RegisteredWaitHandle _waitHandle;
        private bool _disposed;
        private readonly object _sync = new object();

        /// <summary>
        /// start the scheduler with a wait period of intervalMs.
        /// </summary>
        public void Start(int intervalMs)
        {
            _intervalMs = intervalMs;
            _autoResetEvent = new AutoResetEvent(false);

            // The last argument true makes this a one-shot registration, so TimeElapsed must
            // re-register to keep the chain going.
            _waitHandle = ThreadPool.RegisterWaitForSingleObject(
                _autoResetEvent,
                TimeElapsed,
                null,
                _intervalMs,
                true);
        }

        private void TimeElapsed(object state, bool timedOut)
        {
            //fire event before awaiting next wait cycle
            if (_isStopping)
            {
                return;
            }
            // timedOut is false when the event was signalled, as Dispose's Set does, and then no
            // event is raised.
            if (timedOut)
            {
                _scheduledEvent?.Invoke(this, _scheduledEventArgs);
            }
            lock (_sync)
            {
                // Stop or Dispose nulls these fields, which ends the chain; Dispose does so under
                // the same lock, so no wait is registered on a closed event.
                if (_autoResetEvent != null && _waitHandle != null)
                {
                    _waitHandle = ThreadPool.RegisterWaitForSingleObject(_autoResetEvent, TimeElapsed, null, _intervalMs, true);
                }
            }
        }

        /// <summary>
        /// Ends the chain of waits: a callback already running returns early and no further event
        /// is raised; the wait event itself is closed by Dispose.
        /// </summary>
        public void Stop()
        {
            // Set before unregistering so a callback already running returns without raising the
            // event.
            _isStopping = true;
            if (_waitHandle != null)
            {
                _waitHandle.Unregister(_autoResetEvent);
                _waitHandle = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here.
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                _isStopping = true;
                lock (_sync)
                {
                    if (_waitHandle != null)
                    {
                        _waitHandle.Unregister(_autoResetEvent);
                        _waitHandle = null;
                    }
                    if (_autoResetEvent != null)
                    {
                        _autoResetEvent.Set();
                        _autoResetEvent.Close();
                        _autoResetEvent = null;
                    }
                }
            }
            _disposed = true;
        }
    }
}
