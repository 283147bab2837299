/*
 * Debounces an action: each call restarts a one-shot timer, so the action runs once, after calls
 * pause for minDelayTime milliseconds, with the last parameters.
 */
using System;
using System.Timers;

namespace DalteNo.CommonConfig.Util
{
    public class ActionThrottler<T1>
    {
        private readonly Action<T1> _action;
        private T1 _lastParameters;
        private readonly Timer _timer;

        public ActionThrottler(Action<T1> action, int minDelayTime)
        {
            _action = action;
            _timer = new Timer(minDelayTime) {AutoReset = false};
            _timer.Elapsed += TimerOnElapsed;
        }

        public void TryAction(T1 parameters)
        {
            _lastParameters = parameters;
            // Restarting resets the countdown: with a 500 ms delay, calls at 0 and 300 ms invoke
            // once, at 800 ms.
            _timer.Stop();
            _timer.Start();
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            _action.Invoke(_lastParameters);
        }
    }
}
