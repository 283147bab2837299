using System;
using NLog;
using System.Threading;
using System.Timers;

namespace DalteNo.Utilities
{
    public class PeriodicActionRunner : IDisposable
    {


        /// <summary>
        /// Starts a timer that invokes an action on a thread in periodic intervals
        /// </summary>
        /// <param name="action">The action to invoke</param>
        /// <param name="repeatIntervalMs">The number of milliseconds between invocations</param>
        /// <param name="startImmediately">true to immediately start the timer; otherwise use the Start() method to start it</param>
        public PeriodicActionRunner(Action action, int repeatIntervalMs, bool startImmediately = true)
        {
            _action = action;

            // AutoReset is off, so each run re-arms the timer only after the action finishes. Runs
            // therefore never overlap, and the gap between them is the interval plus the action's
            // run time.
            _timer = new System.Timers.Timer
            {
                Enabled = false,
                AutoReset = false,
                Interval = repeatIntervalMs,
            };

            _timer.Elapsed += TimerOnElapsed;

            if (startImmediately)
            {
                _timer.Start();
            }
        }

        /// <summary>
        /// Starts a timer that invokes an action on a thread in periodic intervals
        /// </summary>
        /// <param name="action">The action to invoke</param>
        /// <param name="repeatInterval">The amount of time between invocations</param>
        /// <param name="startImmediately">true to immediately start the timer; otherwise use the Start() method to start it</param>
        public PeriodicActionRunner(Action action, TimeSpan repeatInterval, bool startImmediately = true)
            : this(action, (int) repeatInterval.TotalMilliseconds, startImmediately)
        {
        }

        /// <summary>
        /// Starts the timer. 
        /// </summary>
        public void Start()
        {
            var timer = _timer;
            lock (timer)
            {
                // Stopping before starting restarts the countdown from the full interval.
                _stopped = false;
                _timer.Stop();
                _timer.Start();
            }
        }

        /// <summary>
        /// Stops the timer without executing the stop action. If the timer is already stopped, nothing happens.
        /// </summary>
        public void Stop()
        {
            // The check outside the lock skips locking in the common case. The check is repeated
            // inside because the timer can re-arm between the two checks.
            _stopped = true;
            if (!_timer.Enabled)
            {
                return;
            }

            var timer = _timer;
            lock (timer)
            {
                if (_timer.Enabled)
                {
                    _timer.Stop();
                }
            }
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // If the action throws, the timer is not re-armed and the runs stop.
            _action();

            // If Start was called during the action, the timer is already running, so it is not
            // started a second time.
            if (_timer.Enabled)
            {
                return;
            }

            var timer = _timer;
            lock (timer)
            {
                if (!_timer.Enabled && !_stopped)
                {
                    _timer.Start();
                }
            }
        }

        public void Dispose()
        {
            // The handler is detached first so that a tick still pending cannot re-arm a disposed
            // timer.
            _timer.Elapsed -= TimerOnElapsed;
            _timer.Dispose();
        }

        private readonly System.Timers.Timer _timer;
        private readonly Action _action;
        private volatile bool _stopped;
    }
}
