/*
 * Null-tolerant extension methods that start profiler steps, render a profiler's timing tree as
 * indented plain text, and estimate how much request time belongs to the sensor. The two renderers
 * and the overhead calculation each walk the tree depth-first from Root with an explicit stack,
 * pushing children in reverse so they come off in their original order.
 * GetPerformanceDiagnosticOutput builds a summary line, embeds the sensor-timing render, then adds
 * callback counters and the ten slowest assess and protect callback records. Text is built in a
 * StringBuilder from StringBuilderCache and returned through ToStringRecycle, so a builder is not
 * touched after that call.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Actions;
using StackExchange.Profiling;
using StackExchange.Profiling.Internal;

namespace LanlaTra.DiagnosticTimings;

public static class TelrarioMiniProfilerExtensions
{
    /// <summary>
    /// Three decimals with group separators, formatted in the current culture; for example 1234.5
    /// renders as "1,234.500" under an English culture.
    /// </summary>
    private const string MillisecondsFormat = "N3";

    /// <summary>
    /// A null profiler yields a null Timing, which a using statement accepts, so callers can wrap
    /// code in a step without checking whether profiling is on; StepImpl gets no minimum save time
    /// and includeChildren false.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static Timing? Step(this TelrarioMiniProfiler? profiler, string name)
    {
        if (profiler == null)
        {
            return null;
        }

        return profiler.StepImpl(name, null, false);
    }

    /// <summary>
    /// Same null behaviour as Step, but minSaveMs and includeChildren are passed on to StepImpl,
    /// which decides how the threshold is applied.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static Timing? StepIf(this TelrarioMiniProfiler? profiler, string name, decimal minSaveMs, bool includeChildren = false)
    {
        if (profiler == null)
        {
            return null;
        }

        return profiler.StepImpl(name, minSaveMs, includeChildren);
    }

    /// <summary>
    /// Builds the full multi-line diagnostic report; the counter and list sections each appear only
    /// when their counts are above zero, so a request with no callbacks yields just the summary and
    /// timing tree.
    /// </summary>
    public static string GetPerformanceDiagnosticOutput(this TelrarioMiniProfiler? profiler, SensorOverheadData sensorOverheadData)
    {
        if (profiler == null)
        {
            return string.Empty;
        }

        var sb = StringBuilderCache.Get();

        // The sensor-timing render starts with a newline, so the tree begins on its own line after
        // the summary text.
        sb.AppendLine($"Request took {profiler.DurationMilliseconds:N3} ms, " +
                      $"Sensor Overhead: {sensorOverheadData.SensorOverhead:N3} ms " +
                      $"({sensorOverheadData.SensorOverheadPercent:N2}%), " +
                      $"Assess Callbacks: {sensorOverheadData.TotalAssessCallbacks:N0}, " +
                      $"Protect Callbacks: {sensorOverheadData.TotalProtectCallbacks:N0}, " +
                      RenderPlainTextForSensorTimings(profiler));

        // Each total is the sum of the true and false outcome counters, shown next to its two
        // parts.
        var getShouldBeAnalyzedCounter = profiler.GetShouldRequestBeAnalyzedCallbackCounterTrue + profiler.GetShouldRequestBeAnalyzedCallbackCounterFalse;
        var tryEnterScopeCounter = profiler.TryEnterScopeCallbackCounterTrue + profiler.TryEnterScopeCallbackCounterFalse;
        // The ",9" alignment right-pads each number to nine characters so the columns line up
        // across rows.
        if (getShouldBeAnalyzedCounter > 0 || tryEnterScopeCounter > 0 || profiler.LeaveScopeCallbackCounter > 0)
        {
            // This is detailed info that the average person needing help with performance doesn't need to see
            // But, it is super beneficial for us to see if we need to troubleshoot
            sb.AppendLine("ShouldRequestBeAnalyzed Callbacks - " +
                          $"Get - Total: {getShouldBeAnalyzedCounter,9:N0} - " +
                          $"True: {profiler.GetShouldRequestBeAnalyzedCallbackCounterTrue,9:N0}, " +
                          $"False: {profiler.GetShouldRequestBeAnalyzedCallbackCounterFalse,9:N0}");
            sb.AppendLine("TryEnterScope Callbacks - " +
                          $"Total: {tryEnterScopeCounter,9:N0} - " +
                          $"True: {profiler.TryEnterScopeCallbackCounterTrue,9:N0}, " +
                          $"False: {profiler.TryEnterScopeCallbackCounterFalse,9:N0}");
            sb.AppendLine($"LeaveScope Callbacks    - Total: {profiler.LeaveScopeCallbackCounter,9:N0}");
            sb.AppendLine();
        }

        if (sensorOverheadData.TotalAssessCallbacks > 0)
        {
            // The header count is the smaller of the stored record count and 10; for example 4
            // records give "Top 4", 25 give "Top 10".
            var topRecords = Math.Min(profiler.AssessCallbackInfo.Count, 10);
            sb.AppendLine($"Top {topRecords} Assess Sensor Callbacks - " +
                          $"Total Callbacks: {sensorOverheadData.TotalAssessCallbacks:N0} - " +
                          $"Total Time: {sensorOverheadData.TotalAssessCallbackTime:N3} ms");
            sb.AppendLine("(Total Time in ms - Count - Action - Rule Name - Rule Type Name - RuleType)");

            // Records are ranked by accumulated elapsed time, largest first; OrderByDescending is
            // stable, so ties keep the dictionary's enumeration order.
            foreach (var record in profiler.AssessCallbackInfo.OrderByDescending(c => c.Value.ElapsedMs).Take(topRecords))
            {
                // Both signature and name are shown only when they differ; for example a null name
                // with signature "M()" gives "M() ('')", while a null signature with a null name
                // prints an empty string.
                var methodName = record.Key.Rule.Name != record.Key.Rule.MethodSignature
                    ? $"{record.Key.Rule.MethodSignature} ('{record.Key.Rule.Name}')"
                    : record.Key.Rule.MethodSignature ?? "";
                sb.AppendLine($"{record.Value.ElapsedMs,9:N3} ms - {record.Value.Counter,9:N0} - {record.Key.Action.GetType().Name} - " +
                              $"{methodName} - {record.Key.Rule.GetType().Name} - {record.Key.Rule.RuleType}");
            }

            sb.AppendLine();
        }

        var tryEnterProtectScopeCounter = profiler.TryEnterProtectScopeCallbackCounterTrue + profiler.TryEnterProtectScopeCallbackCounterFalse;
        if (tryEnterProtectScopeCounter > 0 || profiler.LeaveProtectScopeCallbackCounter > 0)
        {
            // This is detailed info that the average person needing help with performance doesn't need to see
            // But, it is super beneficial for us to see if we need to troubleshoot
            sb.AppendLine("TryEnterProtectScope Callbacks - " +
                          $"Total: {tryEnterProtectScopeCounter,9:N0} - " +
                          $"True: {profiler.TryEnterProtectScopeCallbackCounterTrue,9:N0}, " +
                          $"False: {profiler.TryEnterProtectScopeCallbackCounterFalse,9:N0}");
            sb.AppendLine($"LeaveProtectScope Callbacks    - Total: {profiler.LeaveProtectScopeCallbackCounter,9:N0}");
            sb.AppendLine();
        }

        if (sensorOverheadData.TotalProtectCallbacks > 0)
        {
            // Mirrors the assess list: the header count is the stored protect record count capped
            // at 10, ranked by elapsed time.
            var topRecords = Math.Min(profiler.ProtectCallbackInfo.Count, 10);
            sb.AppendLine($"Top {topRecords} Protect Sensor Callbacks - " +
                          $"Total Callbacks: {sensorOverheadData.TotalProtectCallbacks:N0} - " +
                          $"Total Time: {sensorOverheadData.TotalProtectCallbackTime:N3} ms");
            sb.AppendLine("(Total Time in ms - Count - Type - Rule)");

            foreach (var record in profiler.ProtectCallbackInfo.OrderByDescending(c => c.Value.ElapsedMs).Take(topRecords))
            {
                sb.AppendLine($"{record.Value.ElapsedMs,9:N3} ms - {record.Value.Counter,9:N0} - " +
                              $"{record.Key.HandlerType.Name} - {record.Key.RuleId}");
            }
        }

        return StringBuilderCache.ToStringRecycle(sb);
    }

    /// <summary>
    /// Renders every timing as "[start] name duration ms" with "&gt;&gt;" per depth level, adds
    /// blank lines around depth-1 and "User Code " timings, and prints a synthetic "(end)" line
    /// after each middleware timing's subtree.
    /// </summary>
    public static string RenderPlainTextForSensorTimings(this TelrarioMiniProfiler? profiler)
    {
        if (profiler == null)
        {
            return string.Empty;
        }

        var sb = StringBuilderCache.Get().AppendLine();

        Stack<Timing>? stack = null;
        var lastDepth = -1;
        Timing? current = null;

        // Writes one ">>" per depth level; depth 2 gives ">>>>", and the root at depth 0 gets
        // none.
        void PushScope(int depth)
        {
            for (var i = 0; i < depth; i++)
            {
                sb.Append(">>");
            }
        }

        stack = new Stack<Timing>();
        stack.Push(profiler.Root);

        do
        {
            current = stack.Pop();

            // A blank line goes before every depth-1 timing and every "User Code " timing, but not
            // before synthetic end markers; a User Code timing records its depth so the close of
            // its group can be detected.
            if ((current.Depth == 1 || current.Name.StartsWith("User Code "))
                && current.Name.EndsWith(" (end)") == false)
            {
                sb.AppendLine();
                if (current.Name.StartsWith("User Code "))
                {
                    lastDepth = current.Depth;
                }
            }
            else if (current.Depth == lastDepth - 1)
            {
                // Reaching a timing one level above the recorded User Code depth means the walk
                // has left that subtree, so the group is closed with a blank line and the marker
                // is reset.
                sb.AppendLine();
                lastDepth = -1;
            }

            PushScope(current.Depth);

            if (current.Depth > 0)
            {
                sb.Append(' ');
            }

            sb.Append('[').Append(current.StartMilliseconds.ToString(MillisecondsFormat)).Append("] ")
                .Append(current.Name);

            // End markers are created with a zero duration, so their duration text is left out.
            if (current.Name.EndsWith(" (end)") == false)
            {
                sb.Append(' ').Append(current.DurationMilliseconds.GetValueOrDefault().ToString(MillisecondsFormat)).Append(" ms");
            }

            if (current.HasCustomTimings)
            {
                foreach (var k in current.CustomTimings)
                {
                    var cmdType = k.Key;
                    var cmdList = k.Value;
                    // Each custom timing category shows its summed duration and command count; for
                    // example durations 1.5 and 2.25 under "sql" print " (sql = 3.750ms in 2
                    // cmds)", while a single command drops the "s".
                    sb.Append(" (").Append(cmdType).Append(" = ")
                        .Append(cmdList.Sum(ct => ct.DurationMilliseconds)
                            .GetValueOrDefault().ToString(MillisecondsFormat)).Append("ms in ").Append(cmdList.Count)
                        .Append(" cmd").Append(cmdList.Count == 1 ? string.Empty : "s").Append(")");
                }
            }

            sb.AppendLine();

            if ((current.Name.StartsWith("TelrarioMiddleware_") || current.Name.StartsWith("TelrarioOwinMiddleware_"))
                && current.Name.EndsWith(" (end)") == false)
            {
                // The end marker shares the middleware timing's parent and is pushed before the
                // children, so it pops only after the whole subtree is printed; its start is start
                // plus duration (5.000 + 12.250 gives 17.250), and because ?? applies to the whole
                // sum, a missing duration gives 0.
                var newTimingEndTime = new Timing
                {
                    Name = current.Name + " (end)",
                    ParentTiming = current.ParentTiming,
                    StartMilliseconds = current.StartMilliseconds +
                                        (current.DurationMilliseconds.HasValue
                                            ? current.DurationMilliseconds.Value
                                            : (decimal?)null) ?? 0,
                    DurationMilliseconds = 0
                };
                stack.Push(newTimingEndTime);
            }

            if (current.HasChildren)
            {
                var children = current.Children;
                // Pushing in reverse makes the first child pop next, preserving the original child
                // order in the output.
                for (var i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        } while (stack.Count > 0);

        return StringBuilderCache.ToStringRecycle(sb);
    }

    /// <summary>
    /// Same traversal and line format as the sensor render, without grouping blank lines or end
    /// markers, and every line, the root included, shows a duration.
    /// </summary>
    public static string RenderPlainTextForStartupTimings(this TelrarioMiniProfiler? profiler)
    {
        if (profiler == null)
        {
            return string.Empty;
        }

        var sb = StringBuilderCache.Get().AppendLine();

        Stack<Timing>? stack = null;
        var lastDepth = -1;
        Timing? current = null;

        void PushScope(int depth)
        {
            for (var i = 0; i < depth; i++)
            {
                sb.Append(">>");
            }
        }

        stack = new Stack<Timing>();
        stack.Push(profiler.Root);

        do
        {
            current = stack.Pop();

            PushScope(current.Depth);

            if (current.Depth > 0)
            {
                sb.Append(' ');
            }

            sb.Append('[').Append(current.StartMilliseconds.ToString(MillisecondsFormat)).Append("] ")
                .Append(current.Name).Append(' ')
                .Append(current.DurationMilliseconds.GetValueOrDefault().ToString(MillisecondsFormat))
                .Append(" ms");

            if (current.HasCustomTimings)
            {
                foreach (var k in current.CustomTimings)
                {
                    var cmdType = k.Key;
                    var cmdList = k.Value;
                    sb.Append(" (").Append(cmdType).Append(" = ")
                        .Append(cmdList.Sum(ct => ct.DurationMilliseconds)
                            .GetValueOrDefault().ToString(MillisecondsFormat)).Append("ms in ").Append(cmdList.Count)
                        .Append(" cmd").Append(cmdList.Count == 1 ? string.Empty : "s").Append(")");
                }
            }

            sb.AppendLine();

            if (current.HasChildren)
            {
                var children = current.Children;
                for (var i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        } while (stack.Count > 0);

        return StringBuilderCache.ToStringRecycle(sb);
    }

    /// <summary>
    /// Estimates sensor overhead by summing the begin/end pipeline timings, plus middleware time
    /// minus user code time for each "User Code " timing found after a depth-1 middleware timing.
    /// </summary>
    public static decimal GetSensorOverheadFromTimings(this TelrarioMiniProfiler? profiler)
    {
        if (profiler == null)
        {
            return 0.0M;
        }

        var totalSensorDuration = 0.0M;
        Stack<Timing>? stack = null;
        Timing? current = null;
        // Holds the duration of the most recently visited depth-1 middleware timing and is never
        // reset, so it applies to every later timing in the walk.
        decimal? middlewareTimerDuration = null;

        stack = new Stack<Timing>();
        stack.Push(profiler.Root);

        do
        {
            current = stack.Pop();

            // Exact name matches at any depth; a missing duration counts as 0.
            if (current.Name == "PipelineHttpModule_BeginRequest" ||
                current.Name == "PipelineHttpModule_EndRequest")
            {
                totalSensorDuration += current.DurationMilliseconds.GetValueOrDefault();
            }
            // We don't have a good way to track overall time of middleware other than the main middleware timer.
            else if (current.Depth == 1 && (current.Name.StartsWith("TelrarioMiddleware_") || current.Name.StartsWith("TelrarioOwinMiddleware_")))
            {
                // A middleware timing with no duration sets this back to null, which turns off
                // subtraction until another depth-1 middleware timing is seen.
                middlewareTimerDuration = current.DurationMilliseconds;
            }
            // We don't have a good way to track overall time of middleware, we've already set a variable for performance timings
            // of the Sensor and the Sensor is a child of the middleware timer, so the timings from the Sensor
            // should _always_ be less than the timings from the main middleware timer.
            else if (middlewareTimerDuration.HasValue && current.DurationMilliseconds.HasValue)
            {
                // Only User Code timings contribute here; each one adds its own difference against
                // the same stored middleware duration, and other timed descendants are ignored.
                if (current.Name.StartsWith("User Code "))
                {
                    // The difference is added to the pipeline time summed before; for example
                    // 40.000 ms of middleware minus 35.500 ms of user code adds 4.500 ms.
                    totalSensorDuration += middlewareTimerDuration.Value - current.DurationMilliseconds.Value;
                }
            }

            if (current.HasChildren)
            {
                var children = current.Children;
                for (var i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        } while (stack.Count > 0);

        return totalSensorDuration;
    }
}
