/*
 * Works as the Assess counterpart of the Protect timer: it measures one callback for a rule-action
 * pair and adds its count and milliseconds to AssessCallbackInfo under a lock.
 */
using System;
using System.Diagnostics;

using LanlaTra.Actions;

namespace LanlaTra.DiagnosticTimings
{
	public class SensorCallbackTimer : IDisposable
	{
		private readonly RuleActionPair _pair;
		private readonly Stopwatch _timer;

		public SensorCallbackTimer(RuleActionPair pair)
		{
			_pair = pair;
			_timer = Stopwatch.StartNew();
		}

		public void Dispose()
		{
			_timer.Stop();
			var elapsed = _timer.Elapsed;
			var dict = TelrarioMiniProfiler.Current?.AssessCallbackInfo;
			// With no current profiler, the measurement is simply dropped.
			if (dict == null) return;
			lock (dict)
			{
				if (dict.ContainsKey(_pair))
				{
					dict[_pair].Counter++;
					dict[_pair].ElapsedMs += (decimal)elapsed.TotalMilliseconds;
				}
				else
				{
					var pair = new SensorCallbackTimingData
					{
						Counter = 1,
						ElapsedMs = (decimal)elapsed.TotalMilliseconds
					};

					dict.Add(_pair, pair);
				}
			}
		}
	}
}
