/*
 * Times one Protect sensor callback from construction to Dispose and folds the result into the
 * current profiler's ProtectCallbackInfo. Entries are keyed by rule id and handler type, so
 * repeated callbacks add to one count and one running total.
 */
using System;
using System.Diagnostics;

namespace LanlaTra.DiagnosticTimings
{
	public class ProtectSensorCallbackTimer : IDisposable
	{
		private readonly ProtectCallbackData _protectCallbackData;
		private readonly Stopwatch _timer;

		public ProtectSensorCallbackTimer(string ruleId, Type handlerType)
		{
			_protectCallbackData = new ProtectCallbackData(ruleId, handlerType);
			_timer = Stopwatch.StartNew();
		}

		public void Dispose()
		{
			var elapsed = _timer.Elapsed;
			var dict = TelrarioMiniProfiler.Current?.ProtectCallbackInfo;
			if (dict == null) return;
			// Every timer on the profiler shares this dictionary, so the lookup and the update
			// must both happen under one lock.
			lock (dict)
			{
				if (dict.ContainsKey(_protectCallbackData))
				{
					dict[_protectCallbackData].Counter++;
					dict[_protectCallbackData].ElapsedMs += (decimal)elapsed.TotalMilliseconds;
				}
				else
				{
					var pair = new SensorCallbackTimingData
					{
						Counter = 1,
						ElapsedMs = (decimal)elapsed.TotalMilliseconds
					};

					dict.Add(_protectCallbackData, pair);
				}
			}
		}
	}

	public readonly struct ProtectCallbackData
	{
		public ProtectCallbackData(string ruleId, Type handlerType) =>
			(RuleId, HandlerType) = (ruleId, handlerType);

		public string RuleId { get; }
		public Type HandlerType { get; }

		/// <summary>
		/// The hash combines both fields; equality falls back to the struct's default
		/// field-by-field comparison.
		/// </summary>
		public override int GetHashCode() => (RuleId, HandlerType).GetHashCode();
	}
}
