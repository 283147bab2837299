using System;
using System.Diagnostics;
using NLog;

namespace DalteNo.Telemetry.Metrics
{
	/// <summary>
	/// Limit the rate of polling of an expensive counter operation to save precious CPU cycles.
	/// </summary>
	/// <typeparam name="T">The type of the expensive counter.</typeparam>
	public class CounterRateLimiter<T>
	{
		/// <summary>
		/// Marks "no value yet". Stopwatch readings are never negative, so it cannot collide with a
		/// real time.
		/// </summary>
		private const int NeverAccessed = -1;

		private readonly int _minimumDelayMs;
		private readonly Func<T> _action;

		private T _lastValue;
		private long _lastAccess = NeverAccessed;

		private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

		/// <summary>
		/// Create a new counter rate limiter. 
		/// </summary>
		/// <param name="minimumDelayMs">The minimum number of milliseconds to delay in between rate limited operations.
		/// For example, if you provide a minimum delay of 1000 and then access the <see cref="Next"/> function a lot
		/// it will always return the cached value unless 1000ms have passed, in which case it will perform the action
		/// you provided in the constructor to return a new value.</param>
		/// <param name="action">The action to rate limit.</param>
		public CounterRateLimiter(int minimumDelayMs, Func<T> action)
		{
			_minimumDelayMs = minimumDelayMs;
			_action = action;
		}

		/// <summary>
		/// Get the rate limited result of the expensive action this class instance was constructed with.
		/// </summary>
		public T Next()
		{
			var elapsedMilliseconds = _stopwatch.ElapsedMilliseconds;

			// The sentinel check is needed because at start elapsed minus -1 is tiny and would not
			// exceed the delay. Example: with 1000 ms and a last access at 500 ms, calls up to
			// 1500 ms return the cached value and a call at 1501 ms refreshes.
			if (elapsedMilliseconds - _lastAccess > _minimumDelayMs || _lastAccess == NeverAccessed)
			{
				// The time is taken before the action runs, so the delay counts from the start of
				// the previous refresh.
				_lastAccess = elapsedMilliseconds;

				_lastValue = _action.Invoke();
			}

			return _lastValue;
		}
	}
}
