/*
 * Builds plain-text performance diagnostics from a TelrarioMiniProfiler's timing tree and callback
 * counters, and estimates sensor overhead from that same tree. Step and StepIf open timings and
 * tolerate a null profiler. GetPerformanceDiagnosticOutput writes a header, then the indented tree
 * from RenderPlainTextForSensorTimings, then the scope-callback counters and the slowest assess
 * and protect callbacks. RenderPlainTextForSensorTimings and GetSensorOverheadFromTimings both
 * walk the tree depth-first with an explicit stack, pushing children in reverse so they come off
 * in their original order.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using System;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using StackExchange.Profiling;
    using StackExchange.Profiling.Internal;
    using LanlaTra.Instrumentation.Actions;

    public static class TelrarioMiniProfilerExtensions
    {
        #region Fields

        /// <summary>
        /// Shared "N3" format for millisecond values: three decimals with group separators under
        /// the current culture, so 1234.5 renders as 1,234.500 with an en-US culture.
        /// </summary>
        private const string MillisecondsFormat = "N3";

        #endregion

        #region Methods

        /// <summary>
        /// Opens a timing with a zero save threshold and without includeChildren, passing both to
        /// StepImpl.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Timing Step(this TelrarioMiniProfiler profiler, string name)
        {
            // A null return still works in a C# using block, so callers can write using
            // (profiler.Step(...)) without checking whether profiling is on.
            if (profiler == null)
                return null;

            return profiler.StepImpl(name, default, false);
        }

        /// <summary>
        /// Like Step, but passes the caller's minSaveMs threshold and includeChildren flag through
        /// to StepImpl.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Timing StepIf(this TelrarioMiniProfiler profiler, string name, decimal minSaveMs, bool includeChildren = false)
        {
            if (profiler == null)
                return null;

            return profiler.StepImpl(name, minSaveMs, includeChildren);
        }

        /// <summary>
        /// The inFlightTimings flag only changes the first header line. The sections below the tree
        /// appear only when their counters are non-zero.
        /// </summary>
        public static string GetPerformanceDiagnosticOutput(this TelrarioMiniProfiler profiler, SensorOverheadData sensorOverheadData, bool inFlightTimings = false)
        {
            if (profiler == null)
                return string.Empty;

            const string millisecondsFormat = TelrarioMiniProfilerExtensions.MillisecondsFormat;

            // The builder comes from MiniProfiler's StringBuilderCache and goes back to it through
            // ToStringRecycle at the end of the method.
            var sb = StringBuilderCache.Get();

            sb.AppendLine();
            // An in-flight request is still running, so the header omits the total duration and
            // just labels it in flight.
            sb.AppendLine(inFlightTimings ? "In-Flight Request, " : $"Request took {profiler.DurationMilliseconds.ToString(millisecondsFormat)} ms, ");
            sb.AppendLine($"Sensor Overhead: {sensorOverheadData.SensorOverhead.ToString(millisecondsFormat)} ms " +
                          $"({sensorOverheadData.SensorOverheadPercent.ToString("N2")}%),");

            // The callback total comes from sensorOverheadData, while the per-kind event counts
            // come from the profiler itself.
            sb.AppendLine($"Assess Callbacks: {sensorOverheadData.TotalAssessCallbacks.ToString("N0")} " +
                          $"(Source Events: {profiler.SourceCount.ToString("N0")}, " +
                          $"Propagation Events: {profiler.PropagationCount.ToString("N0")}, " +
                          $"Vulnerabilities: {profiler.VulnerabilityCount.ToString("N0")})");

            sb.AppendLine($"Protect Callbacks: {sensorOverheadData.TotalProtectCallbacks.ToString("N0")} " +
                          $"(Inputs: {profiler.InputCount.ToString("N0")}, " +
                          $"Sinks: {profiler.SinkCount.ToString("N0")}, " +
                          $"Attacks: {profiler.AttackCount.ToString("N0")})");

            // Places the indented timing tree between the summary header and the counter sections.
            sb.AppendLine(profiler.RenderPlainTextForSensorTimings());

            sb.AppendLine("-----------------------------------------------------------------------------------------------");
            sb.AppendLine();

            // Each total adds the true and false outcomes of its callback. For example, 40 true
            // plus 2 false gives 42.
            var totalShouldRequestBeAnalyzedCallbacks = profiler.GetShouldRequestBeAnalyzedCallbackCounterTrue + profiler.GetShouldRequestBeAnalyzedCallbackCounterFalse;
            var totalTryEnterAsyncLocalScopeCallbacks = profiler.TryEnterAsyncLocalScopeCallbackCounterTrue + profiler.TryEnterAsyncLocalScopeCallbackCounterFalse;
            var totalTryEnterThreadStaticScopeCallbacks = profiler.TryEnterThreadStaticScopeCallbackCounterTrue + profiler.TryEnterThreadStaticScopeCallbackCounterFalse;
            var totalLeaveScopeCallbacks = profiler.LeaveAsyncLocalScopeCallbackCounter + profiler.LeaveThreadStaticScopeCallbackCounter;

            // The whole counter block is skipped when no scope or wrapped-task callback ran. A
            // ",10:N0" field right-aligns the count in ten characters.
            if (totalShouldRequestBeAnalyzedCallbacks > 0 || totalTryEnterAsyncLocalScopeCallbacks > 0 ||
                totalTryEnterThreadStaticScopeCallbacks > 0 || totalLeaveScopeCallbacks > 0 ||
                profiler.GetWrappedTaskDelegateCallbackCounter != 0)
            {
                sb.AppendLine($"GetShouldRequestBeAnalyzed Callbacks -  " +
                              $"Total: {totalShouldRequestBeAnalyzedCallbacks,10:N0} - " +
                              $"True: {profiler.GetShouldRequestBeAnalyzedCallbackCounterTrue,10:N0}, " +
                              $"False: {profiler.GetShouldRequestBeAnalyzedCallbackCounterFalse,10:N0}");
                sb.AppendLine($"TryEnter AsyncLocal Scope Callbacks -   " +
                              $"Total: {totalTryEnterAsyncLocalScopeCallbacks,10:N0} - " +
                              $"True: {profiler.TryEnterAsyncLocalScopeCallbackCounterTrue,10:N0}, " +
                              $"False: {profiler.TryEnterAsyncLocalScopeCallbackCounterFalse,10:N0}");
                sb.AppendLine($"Leave AsyncLocal Scope Callbacks -      " +
                              $"Total: {profiler.LeaveAsyncLocalScopeCallbackCounter,10:N0}");
                sb.AppendLine($"TryEnter ThreadStatic Scope Callbacks - " +
                              $"Total: {totalTryEnterThreadStaticScopeCallbacks,10:N0} - " +
                              $"True: {profiler.TryEnterThreadStaticScopeCallbackCounterTrue,10:N0}, " +
                              $"False: {profiler.TryEnterThreadStaticScopeCallbackCounterFalse,10:N0}");
                sb.AppendLine($"Leave ThreadStatic Scope Callbacks -    " +
                              $"Total: {profiler.LeaveThreadStaticScopeCallbackCounter,10:N0}");
                sb.AppendLine($"GetWrappedTaskDelegate Callbacks -      " +
                              $"Total: {profiler.GetWrappedTaskDelegateCallbackCounter,10:N0}");
                sb.AppendLine();
            }

            // This section depends on the overhead data's callback total, not on how many entries
            // AssessCallbackInfo holds.
            if (sensorOverheadData.TotalAssessCallbacks > 0)
            {
                const int numberOfItmesToRender = 20;
                // Caps the list at 20 entries. For example, 35 recorded callbacks print as "Top 20
                // ... (out of 35)", and 7 print as "Top 7 ... (out of 7)".
                int x = Math.Min(profiler.AssessCallbackInfo.Count, numberOfItmesToRender);

                sb.AppendLine($"Top {x} Assess Sensor Callbacks (out of {profiler.AssessCallbackInfo.Count}) - " +
                              $"Total Callbacks: {sensorOverheadData.TotalAssessCallbacks.ToString("N0")} - " +
                              $"Total Time: {sensorOverheadData.TotalAssessCallbackTime.ToString(millisecondsFormat)} ms");

                sb.AppendLine("(Total Time in ms - Count - Action - Rule Name - Rule Type Name - RuleType)");

                // Sorts by accumulated elapsed time, largest first, so the heaviest callbacks lead
                // the list whatever their call counts.
                foreach (var callbackTiming in profiler.AssessCallbackInfo.OrderByDescending(c => c.Value.ElapsedMs).Take(numberOfItmesToRender))
                {
                    // When the rule's name equals its method signature, the signature is printed
                    // once. Otherwise the name follows the signature in quotes.
                    string ruleName = (callbackTiming.Key.Rule.Name == callbackTiming.Key.Rule.MethodSignature)
                        ? $"{callbackTiming.Key.Rule.MethodSignature}"
                        : $"{callbackTiming.Key.Rule.MethodSignature} ('{callbackTiming.Key.Rule.Name}')";

                    sb.AppendLine($"{callbackTiming.Value.ElapsedMs.ToString(millisecondsFormat),10} ms - " +
                                  $"{callbackTiming.Value.Counter,10:N0} - " +
                                  $"{callbackTiming.Key.Action.GetType().Name} - " +
                                  $"{ruleName} - " +
                                  $"{callbackTiming.Key.Rule.GetType().Name} - {callbackTiming.Key.Rule.RuleType}");
                }

                sb.AppendLine();
            }

            // Protect scope enter counts, like the others, sum the true and false outcomes.
            var totalProtectScopeCallbacks = profiler.TryEnterProtectScopeCallbackCounterTrue + profiler.TryEnterProtectScopeCallbackCounterFalse;

            if (totalProtectScopeCallbacks > 0 || profiler.LeaveProtectScopeCallbackCounter > 0)
            {
                sb.AppendLine($"TryEnterProtectScope Callbacks -        " +
                              $"Total: {totalProtectScopeCallbacks,10:N0} - " +
                              $"True: {profiler.TryEnterProtectScopeCallbackCounterTrue,10:N0}, " +
                              $"False: {profiler.TryEnterProtectScopeCallbackCounterFalse,10:N0}");
                sb.AppendLine($"LeaveProtectScope Callbacks -           " +
                              $"Total: {profiler.LeaveProtectScopeCallbackCounter,10:N0}");
                sb.AppendLine();
            }

            // Uses the same top-20 rule as the assess list, but keys each row by handler type and
            // rule id.
            if (sensorOverheadData.TotalProtectCallbacks > 0)
            {
                const int numberOfItmesToRender = 20;
                int x = Math.Min(profiler.ProtectCallbackInfo.Count, numberOfItmesToRender);

                sb.AppendLine($"Top {x} Protect Sensor Callbacks (out of {profiler.ProtectCallbackInfo.Count}) - " +
                              $"Total Callbacks: {sensorOverheadData.TotalProtectCallbacks.ToString("N0")} - " +
                              $"Total Time: {sensorOverheadData.TotalProtectCallbackTime.ToString(millisecondsFormat)} ms");

                sb.AppendLine("(Total Time in ms - Count - Type - Rule)");

                foreach (var callbackTiming in profiler.ProtectCallbackInfo.OrderByDescending(c => c.Value.ElapsedMs).Take(numberOfItmesToRender))
                {
                    sb.AppendLine(
                        $"{callbackTiming.Value.ElapsedMs.ToString(millisecondsFormat),10} ms - " +
                        $"{callbackTiming.Value.Counter,10:N0} - " +
                        $"{callbackTiming.Key.HandlerType.Name} - " +
                        $"{callbackTiming.Key.RuleId}");
                }
            }

            return sb.ToStringRecycle();
        }

        /// <summary>
        /// Emits one line per timing, indented by depth, with start offset, name, duration and any
        /// custom timings. Blank lines separate top-level and user-code sections.
        /// </summary>
        public static string RenderPlainTextForSensorTimings(this TelrarioMiniProfiler profiler)
        {
            if (profiler == null)
                return string.Empty;

            const string millisecondsFormat = TelrarioMiniProfilerExtensions.MillisecondsFormat;

            var sb = StringBuilderCache.Get().AppendLine();

            // Popping from the stack gives a pre-order walk, so every parent line comes before its
            // children.
            var traversalStack = new Stack<Timing>();
            
            // Holds the depth of the last "User Code " timing, or -1 when no user-code section is
            // open. It decides where the closing blank line goes.
            var previousDepth = -1;

            traversalStack.Push(profiler.Root);

            while (traversalStack.Count > 0)
            {
                var current = traversalStack.Pop();

                // A blank line starts each depth-one timing and each user-code timing. Synthetic "
                // (end)" markers are excluded so they stay attached to their section.
                if ((current.Depth == 1 || current.Name.StartsWith("User Code ")) && !current.Name.EndsWith(" (end)"))
                {
                    sb.AppendLine();

                    if (current.Name.StartsWith("User Code "))
                        previousDepth = current.Depth;
                }
                else if (current.Depth == previousDepth - 1)
                {
                    // The walk has climbed one level above the recorded user-code timing, so that
                    // section is closed off. For example, after user code at depth 3, the next
                    // depth-2 timing gets a blank line.
                    sb.AppendLine();
                    previousDepth = -1;
                }

                // Indentation is two ">" per level, so a depth-2 timing starts with ">>>> ". The
                // root at depth 0 gets no prefix or space.
                for (int i = 0; i < current.Depth; i++)
                {
                    sb.Append(">>");
                }

                if (current.Depth > 0)
                    sb.Append(' ');

                sb.Append($"[{current.StartMilliseconds.ToString(millisecondsFormat)}] {current.Name}");

                // End markers carry no duration, so only real timings print one. A null duration
                // prints as 0.000.
                if (!current.Name.EndsWith(" (end)"))
                    sb.Append($" {(current.DurationMilliseconds ?? 0).ToString(millisecondsFormat)} ms");

                if (current.HasCustomTimings)
                {
                    foreach (var entry in current.CustomTimings)
                    {
                        var key = entry.Key;
                        var values = entry.Value;

                        // Each custom timing key lists its summed duration and command count, for
                        // example " (sql = 3.250ms in 2 cmds)". The "s" is dropped when the count
                        // is exactly one.
                        sb.Append($" ({key} = {values.Sum(ct => ct.DurationMilliseconds) ?? 0:N3}ms in {values.Count} cmd" + (values.Count == 1 ? string.Empty : "s") + ")");
                    }
                }

                sb.AppendLine();

                // Telrario middleware timings get a synthetic closing line. Its start is the
                // middleware's start plus its duration, or 0 if the duration is null.
                if ((current.Name.StartsWith("TelrarioMiddleware_") || current.Name.StartsWith("TelrarioOwinMiddleware_")) &&
                    !current.Name.EndsWith(" (end)"))
                {
                    var endTiming = new Timing
                    {
                        Name = $"{current.Name} (end)",
                        ParentTiming = current.ParentTiming,
                        StartMilliseconds = (current.StartMilliseconds + current.DurationMilliseconds) ?? 0,
                        DurationMilliseconds = 0
                    };

                    // The marker is pushed before the children. Because the stack is
                    // last-in-first-out, the whole middleware subtree prints first and the "
                    // (end)" line follows it.
                    traversalStack.Push(endTiming);
                }

                if (current.HasChildren == false)
                    continue;

                // Children go on in reverse so the first child is popped next, which keeps their
                // recorded order in the output.
                for (var c = current.Children.Count - 1; c >= 0; c--)
                {
                    traversalStack.Push(current.Children[c]);
                }
            }

            return sb.ToStringRecycle();
        }

        /// <summary>
        /// Returns 0 for a null profiler. Otherwise it sums two kinds of time as overhead: the full
        /// duration of BeginRequest and EndRequest pipeline timings, and middleware time not spent
        /// in user code.
        /// </summary>
        public static decimal GetSensorOverheadFromTimings(this TelrarioMiniProfiler profiler)
        {
            decimal totalSensorOverheadTime = 0.0m;

            if (profiler == null)
                return totalSensorOverheadTime;

            // Stays null until a depth-one Telrario middleware timing is seen. Only after that can
            // user-code timings contribute.
            var runningLayerMiddlewareTotalTime = (decimal?)null;

            var traversalStack = new Stack<Timing>();

            var suspendCalculations = false;

            // Start at the Root and traverse all the children (depth-first-search)
            traversalStack.Push(profiler.Root);

            while (traversalStack.Count > 0)
            {
                var current = traversalStack.Pop();

                // The flag is recomputed for every node, so only the pipeline BeginRequest and
                // EndRequest timings themselves are affected. Their children fall back to the
                // middleware and user-code checks.
                switch (current.Name)
                {
                    case nameof(TelrarioConstants.ProfilerActionLabel.PipelineHttpModule_BeginRequest):
                    case nameof(TelrarioConstants.ProfilerActionLabel.PipelineHttpModule_EndRequest):
                        suspendCalculations = true;
                        break;
                    default:
                        suspendCalculations = false;
                        break;
                }

                if (suspendCalculations)
                {
                    // A null duration counts as zero here.
                    totalSensorOverheadTime += current.DurationMilliseconds ?? 0;
                }
                else
                {
                    if (current.Depth == 1 &&
                        (current.Name.StartsWith("TelrarioMiddleware_") ||
                         current.Name.StartsWith("TelrarioOwinMiddleware_")))
                    {
                        // Remembers the enclosing middleware's duration. Later "User Code "
                        // timings in the walk subtract their own duration from it.
                        runningLayerMiddlewareTotalTime = current.DurationMilliseconds;
                    }
                    else if (runningLayerMiddlewareTotalTime != null &&
                             current.DurationMilliseconds != null &&
                             current.Name.StartsWith("User Code "))
                    {
                        // The overhead is the depth-one middleware duration minus the time spent
                        // in user code beneath it, floored at zero. For example, 12.500 ms of
                        // middleware around 10.000 ms of user code adds 2.500 ms to the pipeline
                        // time summed so far.
                        totalSensorOverheadTime += Math.Max(runningLayerMiddlewareTotalTime.Value - current.DurationMilliseconds.Value,
                                                            0.0m);
                    }
                }

                // Leaf timings add nothing to the stack, so the loop ends once every node has been
                // popped.
                if (current.HasChildren == false)
                    continue;

                // add the children to the top of the traversal stack
                for (int i = current.Children.Count - 1; i >= 0; i--)
                {
                    traversalStack.Push(current.Children[i]);
                }
            }

            return totalSensorOverheadTime;
        }

        #endregion
    }
}
