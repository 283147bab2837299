/*
 * Extension methods on TelrarioMiniProfiler that start timing steps and turn a finished profiler's
 * timing tree and callback counters into plain-text reports and a sensor overhead figure. The two
 * renderers and the overhead calculation each walk the timing tree depth-first from Root with an
 * explicit stack, pushing children in reverse so they pop in their stored order.
 * GetPerformanceDiagnosticOutput joins the callback counters, the caller's SensorOverheadData and
 * the sensor timing rendering into one report. Builders come from StringBuilderCache and go back
 * through ToStringRecycle. Each public method accepts a null profiler and then returns null, an
 * empty string or zero.
 */
using LanlaTra.Actions;
using StackExchange.Profiling;
using StackExchange.Profiling.Internal;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LanlaTra.DiagnosticTimings
{
    public static class TelrarioMiniProfilerExtensions
    {
        /// <summary>
        /// Shared by both renderers for start and duration values: three decimals with
        /// culture-dependent group separators, so 1234.5 renders as "1,234.500" under an en-US
        /// culture.
        /// </summary>
        private const string MillisecondsFormat = "N3";

        /// <summary>
        /// Creates a step - AggressiveInlining here to make this be a no-op beyond a null check when the profiler is null.
        /// </summary>
        /// <param name="profiler">A reference to an active profiler to use for this step.</param>
        /// <param name="name">The message to display in the step.</param>
        /// <returns>a step object that is used as a using variable to time a block of code.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Timing Step(this TelrarioMiniProfiler profiler, string name)
        {
            // With a null profiler the null-conditional yields null, and a using statement accepts
            // a null resource, so callers can wrap a block without checking for a profiler.
            return profiler?.StepImpl(name) ?? null;
        }

        /// <summary>
        /// Same null handling as Step; the threshold and includeChildren flag go to StepImpl
        /// unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Timing StepIf(this TelrarioMiniProfiler profiler, string name, decimal minSaveMs,
            bool includeChildren = false)
        {
            return profiler?.StepImpl(name, minSaveMs, includeChildren) ?? null;
        }

        /// <summary>
        /// The first line is always written. Each later section appears only when its counters or
        /// totals are above zero, so a request with no callbacks yields just the summary and the
        /// timing tree.
        /// </summary>
        public static string GetPerformanceDiagnosticOutput(this TelrarioMiniProfiler profiler,
            SensorOverheadData sensorOverheadData)
        {
            if (profiler == null)
            {
                return string.Empty;
            }

            // The 16 is only a starting capacity. The builder has to be handed back through
            // ToStringRecycle at the end of the method.
            var outputStringBuilder = StringBuilderCache.Get(16);

            // The rendered timing tree begins with a newline, so it starts on its own line after
            // this summary.
            outputStringBuilder
                .AppendLine(
                    // Duration and overhead
                    $"Request took {profiler.DurationMilliseconds:N3} ms, " +
                    $"Sensor Overhead: {sensorOverheadData.SensorOverhead:N3} ms " +
                    $"({sensorOverheadData.SensorOverheadPercent:N2}%), " +
                    $"Assess Callbacks: {sensorOverheadData.TotalAssessCallbacks:N0}, " +
                    $"Protect Callbacks: {sensorOverheadData.TotalProtectCallbacks:N0}, " +
                    $"{profiler.RenderPlainTextForSensorTimings()}");

            // True and false counts are summed per callback kind; 3 true and 2 false give a Total
            // of 5.
            var callbackCounterTotal = profiler.GetShouldRequestBeAnalyzedCallbackCounterTrue +
                                       profiler.GetShouldRequestBeAnalyzedCallbackCounterFalse;

            var callbackCounterTotal2 = profiler.TryEnterScopeCallbackCounterTrue +
                                        profiler.TryEnterScopeCallbackCounterFalse;

            // If there are any Get or Enter Scope Sensor callbacks, collect callback information
            if (callbackCounterTotal > 0 || callbackCounterTotal2 > 0 || profiler.LeaveScopeCallbackCounter > 0)
            {
                // All three lines print if any one counter is above zero, so a request with only
                // LeaveScope calls still shows the other two lines with zeros. The ",9" alignment
                // right-pads each number to nine characters so the columns line up.
                outputStringBuilder.AppendLine(
                    $"ShouldRequestBeAnalyzed Callbacks - " +
                    $"Get - Total: {callbackCounterTotal,9:N0} - " +
                    $"True: {profiler.GetShouldRequestBeAnalyzedCallbackCounterTrue,9:N0}, " +
                    $"False: {profiler.GetShouldRequestBeAnalyzedCallbackCounterFalse,9:N0}");
                outputStringBuilder.AppendLine(
                    $"TryEnterScope Callbacks - " +
                    $"Total: {callbackCounterTotal2,9:N0} - " +
                    $"True: {profiler.TryEnterScopeCallbackCounterTrue,9:N0}, " +
                    $"False: {profiler.TryEnterScopeCallbackCounterFalse,9:N0}");
                outputStringBuilder.AppendLine(
                    $"LeaveScope Callbacks    - Total: {profiler.LeaveScopeCallbackCounter,9:N0}");

                outputStringBuilder.AppendLine();
            }
            
            // The gate is the caller's TotalAssessCallbacks, not the size of AssessCallbackInfo.
            // The listed count is capped at 10: 25 entries give "Top 10", 4 give "Top 4".
            if (sensorOverheadData.TotalAssessCallbacks > 0)
            {
                var sensorCount = Math.Min(profiler.AssessCallbackInfo.Count, 10);
                outputStringBuilder.AppendLine($"Top {sensorCount} Assess Sensor Callbacks - " +
                                               $"Total Callbacks: {sensorOverheadData.TotalAssessCallbacks:N0} - " +
                                               $"Total Time: {sensorOverheadData.TotalAssessCallbackTime:N3} ms");
                outputStringBuilder
                    .AppendLine("(Total Time in ms - Count - Action - Rule Name - Rule Type Name - RuleType)");

                // Entries are ranked by accumulated ElapsedMs, largest first, so the slowest rules
                // come first rather than the most frequent.
                foreach (var item in profiler.AssessCallbackInfo
                    .OrderByDescending(c => c.Value.ElapsedMs).Take(sensorCount))
                {
                    // Append these two parts separately so that if the name is not a method signature it can
                    // modified before outputting to the string builder
                    var ruleName = item.Key.Rule.Name != item.Key.Rule.MethodSignature
                        ? $"{item.Key.Rule.MethodSignature} ('{item.Key.Rule.Name}')"
                        : item.Key.Rule.MethodSignature ?? "";

                    // The columns follow the header line above: time, count, the action's runtime
                    // type, rule name, the rule's runtime type, and RuleType.
                    outputStringBuilder
                        .AppendLine($"{item.Value.ElapsedMs,9:N3} ms - " +
                                    $"{item.Value.Counter,9:N0} - " +
                                    $"{item.Key.Action.GetType().Name} - " +
                                    $"{ruleName} - " +
                                    $"{item.Key.Rule.GetType().Name} - " +
                                    $"{item.Key.Rule.RuleType}");
                }

                // A blank line separates the assess list from the protect sections that follow.
                outputStringBuilder.AppendLine();
            }

            // The protect counters are combined the same way as the assess scope counters above.
            var callbackTryEnterProtectScopeCounterTotal = profiler.TryEnterProtectScopeCallbackCounterTrue +
                                                           profiler.TryEnterProtectScopeCallbackCounterFalse;

            // If there are any Enter Scope Protect callbacks, collect information
            if (callbackTryEnterProtectScopeCounterTotal > 0 || profiler.LeaveProtectScopeCallbackCounter > 0)
            {
                // Printed when either the enter or the leave protect counter is above zero, with
                // the same nine-character column padding.
                outputStringBuilder.AppendLine(
                    $"TryEnterProtectScope Callbacks - " +
                    $"Total: {callbackTryEnterProtectScopeCounterTotal,9:N0} - " +
                    $"True: {profiler.TryEnterProtectScopeCallbackCounterTrue,9:N0}, " +
                    $"False: {profiler.TryEnterProtectScopeCallbackCounterFalse,9:N0}");
                outputStringBuilder.AppendLine(
                    $"LeaveProtectScope Callbacks    - Total: {profiler.LeaveProtectScopeCallbackCounter,9:N0}");

                outputStringBuilder.AppendLine();
            }
            
            if (sensorOverheadData.TotalProtectCallbacks > 0)
            {
                // The cap works as for assess callbacks, based on the number of entries in
                // ProtectCallbackInfo.
                var sensorCount = Math.Min(profiler.ProtectCallbackInfo.Count, 10);
                outputStringBuilder.AppendLine($"Top {sensorCount} Protect Sensor Callbacks - " +
                                               $"Total Callbacks: {sensorOverheadData.TotalProtectCallbacks:N0} - " +
                                               $"Total Time: {sensorOverheadData.TotalProtectCallbackTime:N3} ms");
                outputStringBuilder.AppendLine("(Total Time in ms - Count - Type - Rule)");

                // Ranked by ElapsedMs, largest first. No blank line follows, since this is the
                // last section.
                foreach (var item in profiler.ProtectCallbackInfo
                    .OrderByDescending(x => x.Value.ElapsedMs)
                    .Take(sensorCount))
                {
                    outputStringBuilder
                        .AppendLine($"{item.Value.ElapsedMs,9:N3} ms - " +
                                    $"{item.Value.Counter,9:N0} - " +
                                    $"{item.Key.HandlerType.Name} - " +
                                    $"{item.Key.RuleId}");
                }
            }

            // Returns the builder to the cache, so it must not be touched after this call.
            return outputStringBuilder.ToStringRecycle();
        }

        /// <summary>
        /// Writes one line per timing in pre-order: "&gt;&gt;" per depth level, then "[start] name
        /// duration ms" and any custom timing sums. Blank lines mark depth-1 timings and "User Code
        /// " timings. A synthetic " (end)" line is added after the subtree of each middleware
        /// timing.
        /// </summary>
        public static string RenderPlainTextForSensorTimings(this TelrarioMiniProfiler profiler)
        {
            if (profiler == null)
            {
                return string.Empty;
            }

            var output = StringBuilderCache.Get(16).AppendLine();

            var pendingTimings = new System.Collections.Generic.Stack<Timing>();
            pendingTimings.Push(profiler.Root);

            const string indentationString = ">>";
            // -1 means no User Code group is open. Otherwise it holds the depth of the last User
            // Code timing, used to close the group.
            var indent = -1;
            do
            {
                var timing = pendingTimings.Pop();

                // End markers never open a group. Example: a User Code timing at depth 3 sets
                // indent to 3. Its children at depth 4 and siblings at depth 3 add no blank line.
                // The next timing at depth 2 gets a blank line and clears indent.
                if ((timing.Depth == 1 || timing.Name.StartsWith("User Code ")) &&
                    !timing.Name.EndsWith(" (end)"))
                {
                    output.AppendLine();
                    if (timing.Name.StartsWith("User Code "))
                    {
                        indent = timing.Depth;
                    }
                }
                else if (timing.Depth == indent - 1)
                {
                    output.AppendLine();
                    indent = -1;
                }

                for (var i = 0; i < timing.Depth; i++)
                {
                    // Depth 2 yields ">>>> " before the bracket. The root at depth 0 gets neither
                    // arrows nor the space.
                    @output.Append(indentationString);
                }

                if (timing.Depth > 0)
                {
                    @output.Append(' ');
                }

                @output.Append('[').Append(timing.StartMilliseconds.ToString(MillisecondsFormat)).Append("] ")
                    .Append(timing.Name);

                // End markers carry a zero duration, so their duration is left off and only the
                // start shows.
                if (!timing.Name.EndsWith(" (end)"))
                {
                    @output.Append(' ')
                        .Append(timing.DurationMilliseconds.GetValueOrDefault().ToString(MillisecondsFormat))
                        .Append(" ms");
                }

                // Each custom timing type is summed with nulls skipped. Two entries of 1.2 and 0.8
                // under key "sql" give " (sql = 2.000ms in 2 cmds)". A single entry drops the
                // plural "s".
                if (timing.HasCustomTimings)
                {
                    foreach (var kp in timing.CustomTimings)
                    {
                        var customType = kp.Key;
                        var customs = kp.Value;
                        @output.Append(" (").Append(customType).Append(" = ")
                            .Append(customs.Sum(ct => ct.DurationMilliseconds).GetValueOrDefault()
                                .ToString(MillisecondsFormat))
                            .Append("ms in ").Append(customs.Count).Append(" cmd")
                            .Append(customs.Count == 1 ? string.Empty : "s").Append(")");
                    }
                }

                @output.AppendLine();

                // Include an end marker for the Telrario Middleware
                if ((timing.Name.StartsWith("TelrarioMiddleware_") ||
                     timing.Name.StartsWith("TelrarioOwinMiddleware_")) &&
                    !timing.Name.EndsWith(" (end)"))
                {
                    // The marker's start is the middleware's start plus its duration, or 0 when
                    // the duration is null. It is pushed before the children, so the LIFO stack
                    // pops it only after the whole middleware subtree. Its " (end)" suffix stops
                    // it from spawning another marker.
                    var endMiddlewareTiming = new Timing
                    {
                        Name = timing.Name + " (end)",
                        ParentTiming = timing.ParentTiming,
                        StartMilliseconds = (timing.StartMilliseconds + timing.DurationMilliseconds) ?? 0,
                        DurationMilliseconds = 0
                    };
                    pendingTimings.Push(endMiddlewareTiming);
                }

                // Push in reverse order
                if (timing.HasChildren)
                {
                    var children = timing.Children;
                    // Pushing from the last child back to the first makes the first child pop
                    // next, keeping the stored order.
                    for (var i = children.Count - 1; i >= 0; i--)
                    {
                        pendingTimings.Push(children[i]);
                    }
                }
            } while (pendingTimings.Count > 0);

            return output.ToStringRecycle();
        }

        /// <summary>
        /// Uses the same pre-order walk and line format as the sensor renderer, but adds no
        /// grouping blank lines and no end markers. Every timing shows a duration, 0 when it is
        /// null.
        /// </summary>
        public static string RenderPlainTextForStartupTimings(this TelrarioMiniProfiler profiler)
        {
            if (profiler == null)
            {
                return string.Empty;
            }

            var output = StringBuilderCache.Get(16).AppendLine();
            var pendingTimings = new System.Collections.Generic.Stack<Timing>();
            pendingTimings.Push(profiler.Root);

            const string indentationString = ">>";
            do
            {
                var timing = pendingTimings.Pop();

                for (var i = 0; i < timing.Depth; i++)
                {
                    @output.Append(indentationString);
                }

                if (timing.Depth > 0)
                {
                    @output.Append(' ');
                }

                @output.Append('[').Append(timing.StartMilliseconds.ToString(MillisecondsFormat)).Append("] ")
                    .Append(timing.Name).Append(' ')
                    .Append(timing.DurationMilliseconds.GetValueOrDefault().ToString(MillisecondsFormat))
                    .Append(" ms");

                if (timing.HasCustomTimings)
                {
                    foreach (var kp in timing.CustomTimings)
                    {
                        var customType = kp.Key;
                        var customs = kp.Value;
                        @output.Append(" (").Append(customType).Append(" = ")
                            .Append(customs.Sum(ct => ct.DurationMilliseconds)
                                .GetValueOrDefault().ToString(MillisecondsFormat))
                            .Append("ms in ").Append(customs.Count)
                            .Append(" cmd").Append(customs.Count == 1 ? string.Empty : "s")
                            .Append(")");
                    }
                }

                @output.AppendLine();

                // Push in reverse order
                if (timing.HasChildren)
                {
                    var children = timing.Children;
                    for (var i = children.Count - 1; i >= 0; i--)
                    {
                        pendingTimings.Push(children[i]);
                    }
                }
            } while (pendingTimings.Count > 0);

            return output.ToStringRecycle();
        }

        /// <summary>
        /// Overhead in milliseconds is the sum of the begin and end request module durations, plus,
        /// for each "User Code " timing visited while a middleware duration is held, that
        /// middleware duration minus the user code duration. Example: BeginRequest 0.3, EndRequest
        /// 0.2, middleware 12.5 and user code 10.0 give 0.5 + 2.5 = 3.0.
        /// </summary>
        public static decimal GetSensorOverheadFromTimings(this TelrarioMiniProfiler profiler)
        {
            if (profiler == null)
            {
                return 0.0m;
            }

            decimal sensorTime = 0.0m;
            // Stays null until a depth-1 middleware timing is visited. A later one overwrites it,
            // and one with a null duration sets it back to null, so the User Code timings after it
            // add nothing.
            decimal? telrarioMiddlewareTime = null;

            var pendingTimings = new System.Collections.Generic.Stack<Timing>();
            pendingTimings.Push(profiler.Root);

            do
            {
                var timing = pendingTimings.Pop();

                // A timing matches at most one branch of this chain. Children are pushed whatever
                // matched, so the whole tree is visited, and pre-order puts a middleware timing
                // before its own descendants.
                if (timing.Name == "PipelineHttpModule_BeginRequest" ||
                    timing.Name == "PipelineHttpModule_EndRequest")
                {
                    //runtime overhead for request start and stop. cant go faster than this
                    sensorTime += timing.DurationMilliseconds.GetValueOrDefault();
                }
                else if (timing.Depth == 1 &&
                         (timing.Name.StartsWith("TelrarioMiddleware_") ||
                          timing.Name.StartsWith("TelrarioOwinMiddleware_")))
                {
                    // telrario middleware that runs before user code w/ misc overhead like getting the sensor inject
                    telrarioMiddlewareTime = timing.DurationMilliseconds;
                }
                else if (telrarioMiddlewareTime != null &&
                         timing.DurationMilliseconds != null &&
                         timing.Name.StartsWith("User Code "))
                {
                    sensorTime += telrarioMiddlewareTime.Value - timing.DurationMilliseconds.Value;
                }

                if (timing.HasChildren)
                {
                    // Push in reverse order
                    var children = timing.Children;
                    for (var i = children.Count - 1; i >= 0; i--)
                    {
                        pendingTimings.Push(children[i]);
                    }
                }
            } while (pendingTimings.Count > 0);

            // Returns 0 when no timing in the tree matches any branch.
            return sensorTime;
        }
    }
}
