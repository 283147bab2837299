/*
 * Times one protect sensor callback from construction to Dispose. It then adds the result to the
 * profiler's ProtectCallbackInfo totals under a key of rule id and handler type.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
	using System;
	using System.Diagnostics;

	public class ProtectSensorCallbackTimer : IDisposable
	{
		private readonly TelrarioMiniProfiler _profiler;

		private readonly Stopwatch _timer;

		private readonly ProtectCallbackData _protectCallbackData;

		public ProtectSensorCallbackTimer(TelrarioMiniProfiler profiler, string ruleId, Type handlerType)
		{
			_profiler = profiler;
			_protectCallbackData = new ProtectCallbackData(ruleId, handlerType);
			_timer = Stopwatch.StartNew();
		}

		public void Dispose()
		{
			// Elapsed is read first, so the null checks and any wait for the lock are not counted
			// in the callback's time.
			var elapsed = _timer.Elapsed;

			// With no profiler or no dictionary, the measured time is dropped.
			if (_profiler == null)
			{
				return;
			}

			var dictionary = _profiler.ProtectCallbackInfo;

			if (dictionary == null)
			{
				return;
			}

			// The dictionary belongs to the profiler and may be shared by timers disposed on other
			// threads, so lookup and insert happen under one lock.
			lock (dictionary)
			{
				// ProtectCallbackData compares by RuleId and HandlerType, so every call of the
				// same rule through the same handler type lands on one entry. Example: calls of
				// 1.5 ms and 2.5 ms give Counter 2 and ElapsedMs 4.0.
				if (dictionary.ContainsKey(_protectCallbackData))
				{
					var elapsedData = dictionary[_protectCallbackData];

					elapsedData.Counter++;
					elapsedData.ElapsedMs += (decimal)elapsed.TotalMilliseconds;

					return;
				}

				// A key not seen before starts with a count of 1 and this call's time.
				var data = new SensorCallbackTimingData
				{
					Counter = 1,
					ElapsedMs = (decimal)elapsed.TotalMilliseconds
				};

				dictionary.Add(_protectCallbackData, data);
			}
		}
	}
}
