/*
 * Extension methods over the request profiler that open steps and custom timings, walk the timing
 * tree and turn it into plain text. Every walk uses an explicit stack and is depth-first and
 * pre-order: children are pushed last to first, so they pop in their recorded order. The sensor
 * render and the overhead calculation both depend on step names. GetPerformanceDiagnosticOutput
 * combines a SensorOverheadData with the sensor tree text and top-ten callback lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using LanlaTra.Actions;
using LanlaTra.Protect.RequestLifecycleListeners;

using StackExchange.Profiling;
using StackExchange.Profiling.Internal;

namespace LanlaTra.DiagnosticTimings
{
	public static class TelrarioMiniProfilerExtensions
	{
		const string MillisecondsFormat = "N3";

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Timing Step(this TelrarioMiniProfilerImpl profiler, string name)
			=> profiler?.StepImpl(name, null, false);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Timing StepIf(this TelrarioMiniProfilerImpl profiler, string name, decimal minSaveMs,
			bool includeChildren = false)
			=> profiler?.StepImpl(name, minSaveMs, includeChildren);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CustomTiming CustomTiming(this TelrarioMiniProfilerImpl profiler,
			string category, string commandString, string executeType = null, bool includeStackTrace = true)
			=> CustomTimingIf(profiler, category, commandString,
				decimal.Zero, executeType, includeStackTrace);

		public static CustomTiming CustomTimingIf(this TelrarioMiniProfilerImpl profiler,
			string category, string commandString, decimal minSaveMs, string executeType = null,
			bool includeStackTrace = true)
		{
			// Returns null, and records nothing, when there is no current head step or the
			// profiler is inactive.
			if (profiler?.Head == null || !profiler.IsActive) return null;

			var timing = new CustomTiming(profiler, commandString, minSaveMs, includeStackTrace)
			{
				ExecuteType = executeType,
				Category = category
			};

			// The timing is attached under its category to the current head step, which is where
			// the renderers later find it in CustomTimings.
			profiler.Head?.AddCustomTiming(category, timing);
			return timing;
		}

		public static string GetPerformanceDiagnosticOutput(this TelrarioMiniProfilerImpl profiler, SensorOverheadData sensorOverheadData)
		{
			var sb = StringBuilderCache.Get(capacity: 16);

			sb.AppendLine($"Request took {profiler.DurationMilliseconds:N3} ms, " +
				$"Sensor Overhead: {sensorOverheadData.SensorOverhead:N3} ms " +
				$"({sensorOverheadData.SensorOverheadPercent:N2}%), " +
				$"Assess Callbacks: {sensorOverheadData.TotalAssessCallbacks:N0}, " +
				$"Protect Callbacks: {sensorOverheadData.TotalProtectCallbacks:N0}, " +
				$"{profiler.RenderPlainTextForSensorTimings()}");

			if (sensorOverheadData.TotalAssessCallbacks > 0)
			{
				// The header states how many rows follow: for example, 4 distinct pairs gives "Top
				// 4", and 25 gives "Top 10".
				var takeSize = Math.Min(profiler.AssessCallbackInfo.Count, 10);
				sb.AppendLine($"Top {takeSize} Assess Sensor Callbacks - " +
					$"Total Callbacks: {sensorOverheadData.TotalAssessCallbacks:N0} - " +
					$"Total Time: {sensorOverheadData.TotalAssessCallbackTime:N3} ms");
				sb.AppendLine($"(Total Time in ms - Count - Action - Rule Name - Rule Type Name - RuleType)");

				// Rows are ordered by summed milliseconds, largest first, and capped at ten.
				foreach (var kvp in profiler.AssessCallbackInfo.OrderByDescending(c => c.Value.ElapsedMs).Take(10))
				{
					sb.AppendLine($"{kvp.Value.ElapsedMs,8:N3} ms - {kvp.Value.Counter,6:N0} - " +
						$"{kvp.Key.Action.GetType().Name} - " +
						$"{kvp.Key.Rule.Name} - {kvp.Key.Rule.GetType().Name} - {kvp.Key.Rule.RuleType}");
				}

				sb.AppendLine();
			}

			// This section appears only if at least one Protect callback was counted.
			if (sensorOverheadData.TotalProtectCallbacks > 0)
			{
				var takeSize = Math.Min(profiler.ProtectCallbackInfo.Count, 10);
				sb.AppendLine($"Top {takeSize} Protect Sensor Callbacks - " +
					$"Total Callbacks: {sensorOverheadData.TotalProtectCallbacks:N0} - " +
					$"Total Time: {sensorOverheadData.TotalProtectCallbackTime:N3} ms");
				sb.AppendLine($"(Total Time in ms - Count - Type - Rule)");

				foreach (var kvp in profiler.ProtectCallbackInfo.OrderByDescending(c => c.Value.ElapsedMs).Take(10))
				{
					sb.AppendLine($"{kvp.Value.ElapsedMs,8:N3} ms - {kvp.Value.Counter,6:N0} - " +
						kvp.Key.HandlerType.Name + " - " + kvp.Key.RuleId);
				}
			}

			return sb.ToStringRecycle();
		}

		public static string RenderPlainTextForSensorTimings(this TelrarioMiniProfilerImpl profiler)
		{
			if (profiler == null) return string.Empty;

			var sb = StringBuilderCache.Get(capacity: 16).AppendLine();
			var timingStack = new Stack<Timing>();
			timingStack.Push(profiler.Root);
			// Holds the depth of the last "User Code " step seen, or -1 when none is pending; it
			// drives the blank line that closes that group.
			int skipToDepth = -1;
			while (timingStack.Count > 0)
			{
				var timing = timingStack.Pop();

				// A blank line opens each top-level step and each "User Code " step, but not the
				// synthetic end markers.
				if ((timing.Depth == 1 || timing.Name.StartsWith("User Code "))
					&& !timing.Name.EndsWith(" (end)"))
				{
					sb.AppendLine();
					if (timing.Name.StartsWith("User Code ")) skipToDepth = timing.Depth;
				}
				else if (timing.Depth == skipToDepth - 1)
				{
					sb.AppendLine();
					skipToDepth = -1;
				}

				// Each level adds ">>", followed by one space; the root at depth 0 gets neither.
				for (int i = 0; i < timing.Depth; i++)
				{
					sb.Append(">>");
				}

				if (timing.Depth > 0)
				{
					sb.Append(' ');
				}

				sb.Append("[").Append(timing.StartMilliseconds.ToString(MillisecondsFormat)).Append("] ").Append(timing.Name);
				// End markers print only their start time, with no duration.
				if (!timing.Name.EndsWith(" (end)"))
				{
					sb.Append(' ').Append(timing.DurationMilliseconds.GetValueOrDefault().ToString(MillisecondsFormat)).Append(" ms");
				}

				if (timing.HasCustomTimings)
				{
					// render any custom timing collections
					foreach (var customTimings in timing.CustomTimings)
					{
						var category = customTimings.Key;
						var executeTimings = customTimings.Value;
						// For each category, durations are summed and the timings counted: three
						// timings of 1, 2 and 3 ms render as "(name = 6.000ms in 3 cmds)", and a
						// single one drops the s.
						var cmdDuration = executeTimings.Sum(ct => ct.DurationMilliseconds);
						var cmdCount = executeTimings.Count;
						sb.Append(" (").Append(category)
							.Append(" = ").Append(cmdDuration.GetValueOrDefault().ToString(MillisecondsFormat)).Append("ms")
							.Append(" in ").Append(cmdCount).Append(" cmd").Append(cmdCount == 1 ? string.Empty : "s").Append(")");
					}
				}

				sb.AppendLine();
				// Middleware steps get a synthetic "(end)" step pushed before their children, so
				// it pops only after the whole subtree and marks where the middleware finished.
				if (timing.Name.StartsWith("TelrarioMiddleware_") ||
					timing.Name.StartsWith("TelrarioOwinMiddleware_"))
				{
					if (!timing.Name.EndsWith(" (end)"))
					{
						var endTiming = new Timing
						{
							Name = timing.Name + " (end)",
							ParentTiming = timing.ParentTiming,
							StartMilliseconds = (timing.StartMilliseconds + timing.DurationMilliseconds).GetValueOrDefault(),
							DurationMilliseconds = 0
						};
						timingStack.Push(endTiming);
					}
				}

				if (timing.HasChildren)
				{
					var list = timing.Children;
					for (int i = list.Count - 1; i >= 0; i--)
					{
						timingStack.Push(list[i]);
					}
				}
			}

			return sb.ToStringRecycle();
		}

		/// <summary>
		/// Startup variant: it uses the same depth-first layout and custom timing summaries, but
		/// every step prints its duration, and there are no blank-line groups or end markers.
		/// </summary>
		public static string RenderPlainTextForStartupTimings(this TelrarioMiniProfilerImpl profiler)
		{
			if (profiler == null) return string.Empty;

			var sb = StringBuilderCache.Get(capacity: 16).AppendLine();

			var timingStack = new Stack<Timing>();
			timingStack.Push(profiler.Root);
			while (timingStack.Count > 0)
			{
				var timing = timingStack.Pop();

				for (int i = 0; i < timing.Depth; i++)
				{
					sb.Append(">>");
				}

				if (timing.Depth > 0)
				{
					sb.Append(' ');
				}

				sb.Append("[").Append(timing.StartMilliseconds.ToString(MillisecondsFormat)).Append("] ").Append(timing.Name)
					.Append(' ').Append(timing.DurationMilliseconds.GetValueOrDefault().ToString(MillisecondsFormat)).Append(" ms");

				if (timing.HasCustomTimings)
				{
					// render any custom timing collections
					foreach (var customTimings in timing.CustomTimings)
					{
						var category = customTimings.Key;
						var executeTimings = customTimings.Value;
						var cmdDuration = executeTimings.Sum(ct => ct.DurationMilliseconds);
						var cmdCount = executeTimings.Count;
						sb.Append(" (").Append(category)
							.Append(" = ").Append(cmdDuration.GetValueOrDefault().ToString(MillisecondsFormat)).Append("ms")
							.Append(" in ").Append(cmdCount).Append(" cmd").Append(cmdCount == 1 ? string.Empty : "s").Append(")");
					}
				}

				sb.AppendLine();

				if (timing.HasChildren)
				{
					var list = timing.Children;
					for (int i = list.Count - 1; i >= 0; i--)
					{
						timingStack.Push(list[i]);
					}
				}
			}

			return sb.ToStringRecycle();
		}

		/// <summary>
		/// Estimates sensor time from step names alone. The two PipelineHttpModule steps count in
		/// full, and a top-level middleware step counts minus the "User Code " step found after it.
		/// A null profiler gives 0.
		/// </summary>
		public static decimal GetSensorOverheadFromTimings(this TelrarioMiniProfilerImpl profiler)
		{
			if (profiler == null) return 0.0M;

			var totalSensorOverhead = 0.0M;
			// Stays null until a depth-1 middleware step is seen; a later one overwrites it.
			decimal? telrarioMiddlewareTiming = null;
			var timingStack = new Stack<Timing>();
			timingStack.Push(profiler.Root);
			while (timingStack.Count > 0)
			{
				var timing = timingStack.Pop();

				if (timing.Name == "PipelineHttpModule_BeginRequest" ||
					timing.Name == "PipelineHttpModule_EndRequest")
				{
					// everything here is "Sensor Overhead"
					totalSensorOverhead += timing.DurationMilliseconds.GetValueOrDefault();
				}
				else if (timing.Depth == 1 &&
					(timing.Name.StartsWith("TelrarioMiddleware_") ||
					timing.Name.StartsWith("TelrarioOwinMiddleware_")))
				{
					// save this as a starting point for calculating sensor overhead when we hit
					// the "User Code" timing step below
					telrarioMiddlewareTiming = timing.DurationMilliseconds;
				}
				else if (telrarioMiddlewareTiming.HasValue &&
						 timing.DurationMilliseconds.HasValue &&
						 timing.Name.StartsWith("User Code "))
				{
					// we know how long the "User Code" portion took, so subtract that
					// from the middleware timing to get the sensor overhead for middleware
					totalSensorOverhead += telrarioMiddlewareTiming.Value - timing.DurationMilliseconds.Value;
				}

				if (timing.HasChildren)
				{
					var list = timing.Children;
					for (int i = list.Count - 1; i >= 0; i--)
					{
						timingStack.Push(list[i]);
					}
				}
			}

			return totalSensorOverhead;
		}
	}
}
