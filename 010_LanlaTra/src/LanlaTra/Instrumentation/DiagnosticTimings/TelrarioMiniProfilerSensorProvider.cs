/*
 * Wraps the static TelrarioMiniProfiler behind TimingsEnabled. Every member returns early, returns
 * null, or returns a shared no-op disposable while timings are off. The scope, task and
 * observation callbacks forward to the current profiler when one exists. The SensorCallbackTimer
 * overloads return disposables that record callback time. LogPerformanceDiagnostics builds
 * SensorOverheadData from a given profiler and logs either full or short output.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
	using System;
	using DalteNo.Logs;
	using LanlaTra.Instrumentation.Actions;
	using LanlaTra.Product.Protect.MethodEventHandlers;
	using NLog;

	/// <summary>
	/// Gate for all timing diagnostics: every member checks TimingsEnabled first, so with timings
	/// off nothing reads or writes TelrarioMiniProfiler.Current and nothing is logged.
	/// </summary>
	public class TelrarioMiniProfilerSensorProvider : ITelrarioMiniProfilerSensorProvider
	{
		/// <summary>
		/// A single shared instance is returned whenever nothing should be timed, so no object is
		/// allocated per call.
		/// </summary>
		private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TelrarioMiniProfilerSensorProvider));

		private readonly IWrappedTimingConfig _wrappedTimingConfig;

		public TelrarioMiniProfilerSensorProvider(IWrappedTimingConfig wrappedTimingConfig)
		{
			_wrappedTimingConfig = wrappedTimingConfig;
		}

		public TelrarioMiniProfiler Current
		{
			// return null unless timings are enabled in the config yaml
			get => _wrappedTimingConfig.TimingsEnabled ? TelrarioMiniProfiler.Current : null;

			// if no timings then skip the set
			set
			{
				if (!_wrappedTimingConfig.TimingsEnabled)
				{
					return;
				}

				// The static Current is written only when timings are on. A set while timings are
				// off is silently ignored.
				TelrarioMiniProfiler.Current = value;
			}
		}

		/// <inheritdoc />
		public TelrarioMiniProfiler StartNew(string profilerName = null)
		{
			// Returns null while timings are off, so callers must allow for a null profiler.
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return null;
			}

			Logger.Info(() => "Starting TelrarioMiniProfiler for: " + profilerName);

			return TelrarioMiniProfiler.StartNew(profilerName);
		}

		public void GetShouldRequestBeAnalyzedCallback(bool shouldRequestBeAnalyzed)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			// Reads the static Current directly. The gate above has already passed, so this
			// matches what the Current property would return.
			var currentProfiler = TelrarioMiniProfiler.Current;
			if (currentProfiler == null)
			{
				return;
			}

			currentProfiler.GetShouldRequestBeAnalyzedCallback(shouldRequestBeAnalyzed);
		}

		public void TryEnterAsyncLocalScopeCallback(bool enteredScope)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var currentProfiler = TelrarioMiniProfiler.Current;
			if (currentProfiler == null)
			{
				return;
			}

			currentProfiler.TryEnterAsyncLocalScopeCallback(enteredScope);
		}

		public void LeaveAsyncLocalScopeCallback()
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var currentProfiler = TelrarioMiniProfiler.Current;
			if (currentProfiler == null)
			{
				return;
			}

			currentProfiler.LeaveAsyncLocalScopeCallback();
		}

		public void TryEnterThreadStaticScopeCallback(bool enteredScope)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var currentProfiler = TelrarioMiniProfiler.Current;
			if (currentProfiler == null)
			{
				return;
			}

			currentProfiler.TryEnterThreadStaticScopeCallback(enteredScope);
		}

		public void LeaveThreadStaticScopeCallback()
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var currentProfiler = TelrarioMiniProfiler.Current;
			if (currentProfiler == null)
			{
				return;
			}

			currentProfiler.LeaveThreadStaticScopeCallback();
		}

		public void TryEnterProtectScopeCallback(bool enteredScope)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var currentProfiler = TelrarioMiniProfiler.Current;
			if (currentProfiler == null)
			{
				return;
			}

			currentProfiler.TryEnterProtectScopeCallback(enteredScope);
		}

		public void LeaveProtectScopeCallback()
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var currentProfiler = TelrarioMiniProfiler.Current;
			if (currentProfiler == null)
			{
				return;
			}

			currentProfiler.LeaveProtectScopeCallback();
		}

		public void GetWrappedTaskDelegateCallback()
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var currentProfiler = TelrarioMiniProfiler.Current;
			if (currentProfiler == null)
			{
				return;
			}

			currentProfiler.GetWrappedTaskDelegateCallback();
		}

		/// <summary>
		/// Simple timer to report time spent in sensor RuleAction callback functions
		/// </summary>
		public IDisposable SensorCallbackTimer(RuleActionPair pair)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return CachedNoOpDisposable;
			}

			var profiler = TelrarioMiniProfiler.Current;
			if (profiler == null)
			{
				return CachedNoOpDisposable;
			}

			// Times RuleAction callbacks with SensorCallbackTimer, keyed by the pair rather than
			// by a rule id and handler type.
			return new SensorCallbackTimer(profiler, pair);
		}

		/// <summary>
		/// Simple timer to report time spent in sensor Protect MethodEnter handler callback
		/// </summary>
		public IDisposable SensorCallbackTimer(string ruleId, IMethodEnter methodEnter)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return CachedNoOpDisposable;
			}

			var profiler = TelrarioMiniProfiler.Current;
			if (profiler == null)
			{
				return CachedNoOpDisposable;
			}

			// GetType gives the handler's runtime type, so two implementations under one rule id
			// are totalled separately.
			return new ProtectSensorCallbackTimer(profiler, ruleId, methodEnter.GetType());
		}

		/// <summary>
		/// Simple timer to report time spent in sensor Protect MethodLeave callback
		/// </summary>
		public IDisposable SensorCallbackTimer(string ruleId, IProtectAfterEventHandler afterEventHandler)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return CachedNoOpDisposable;
			}

			var profiler = TelrarioMiniProfiler.Current;
			if (profiler == null)
			{
				return CachedNoOpDisposable;
			}

			// After-event handlers share the ProtectCallbackInfo totals with MethodEnter handlers;
			// only their runtime type tells them apart in the key.
			return new ProtectSensorCallbackTimer(profiler, ruleId, afterEventHandler.GetType());
		}

		public void EventsObserved(int sourceCount, int propagationCount)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var profiler = TelrarioMiniProfiler.Current;
			if (profiler == null)
			{
				return;
			}

			// The source and propagation counts are handed to the profiler as given, with no
			// checks here.
			profiler.EventsObserved(sourceCount, propagationCount);
		}

		public void VulnerabilitiesObserved(int count)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var profiler = TelrarioMiniProfiler.Current;
			if (profiler == null)
			{
				return;
			}

			profiler.VulnerabilitiesObserved(count);
		}

		public void InputObserved()
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var profiler = TelrarioMiniProfiler.Current;
			if (profiler == null)
			{
				return;
			}

			profiler.InputObserved();
		}

		public void SinkObserved()
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var profiler = TelrarioMiniProfiler.Current;
			if (profiler == null)
			{
				return;
			}

			profiler.SinkObserved();
		}

		public void AttackObserved()
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			var profiler = TelrarioMiniProfiler.Current;
			if (profiler == null)
			{
				return;
			}

			profiler.AttackObserved();
		}

		public void LogPerformanceDiagnostics(TelrarioMiniProfiler profiler, bool inFlightTimings = false)
		{
			if (!_wrappedTimingConfig.TimingsEnabled)
			{
				return;
			}

			// The profiler is taken as an argument rather than read from Current, so a background
			// timer can report on a request's profiler from another thread.
			var sensorOverheadData = new SensorOverheadData(profiler);

			// for in-flight timing results we skip outputting data below SensorOverhead threshold
			if (inFlightTimings)
			{
				// In-flight reports skip the threshold check below and always log, passing true to
				// the output builder.
				Logger.Info(() => profiler.GetPerformanceDiagnosticOutput(sensorOverheadData, true));
				return;
			}

			// A final report is cut short only when overhead is above zero and at or below the
			// minimum. Example: 3.2 ms against a 5 ms minimum logs the short message; 0 ms or 7 ms
			// logs full output.
			if (sensorOverheadData.SensorOverhead > 0
				&& sensorOverheadData.SensorOverhead <= _wrappedTimingConfig.MinimumSensorOverheadMs)
			{
					Logger.Info(() => $"Sensor Overhead: {sensorOverheadData.SensorOverhead:N2} ms is less than " +
							$"{_wrappedTimingConfig.MinimumSensorOverheadMs:N0} ms (performance_timings.minimum_ms from config yaml)");
				return;
			}

			Logger.Info(() => profiler.GetPerformanceDiagnosticOutput(sensorOverheadData, false));
		}
	}
}
