/*
 * Runs the delegate only when more than the minimum delay has passed since it last ran, and
 * otherwise returns the value it produced last time.
 */
using System;
using System.Diagnostics;

namespace DalteNo.Telemetry.Metrics
{
    public class CounterRateLimiter<T>
    {
        private readonly int _minimumDelayMs;

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private readonly Func<T> _action;

        private const int NeverAccessed = -1;

        private long _lastAccess = NeverAccessed;
        private T _lastValue;

        public CounterRateLimiter(int minimumDelayMs, Func<T> action)
        {
            _minimumDelayMs = minimumDelayMs;
            _action = action;
        }

        public T Next()
        {
            var currentAccess = _stopwatch.ElapsedMilliseconds;
            // The first call always runs the delegate, and later calls need a strict gap, so with
            // a delay of 1000 a call at 1000 ms reuses the value and a call at 1001 ms refreshes
            // it.
            if (currentAccess - _lastAccess > _minimumDelayMs || _lastAccess == NeverAccessed)
            {
                _lastAccess = currentAccess;
                _lastValue = _action.Invoke();
            }

            return _lastValue;
        }
    }
}
