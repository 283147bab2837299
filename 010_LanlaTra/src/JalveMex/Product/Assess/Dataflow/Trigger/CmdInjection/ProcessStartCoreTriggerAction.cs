using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.Reporting;
using NLog;
using ObjectPattern = LanlaTra.Instrumentation.Policy.Dataflow.ObjectPattern;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;

namespace JalveMex.Product.Assess.Dataflow.Trigger.CmdInjection
{
    /// <summary>
    /// Trigger action for a started process: reports a finding when any entry of
    /// ProcessStartInfo.ArgumentList is a tracked string whose tags satisfy the rule's first
    /// parameter pattern.
    /// </summary>
    public class ProcessStartCoreTriggerAction : IDataflowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ProcessStartCoreTriggerAction));

        private readonly IEventIdProvider _eventIdProvider;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;

        private readonly TriggerRule _rule;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;

        public ProcessStartCoreTriggerAction(
            TriggerRule rule,
            ISnapshotCreator snapshotCreator,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder)
        {
            _rule = rule;
            _snapshotCreator = snapshotCreator;
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _vulnerabilityBuilder = vulnerabilityBuilder;
        }

        // @@Protect
        public void Execute(ref DataflowContext context)
        {
            // The process start info is expected as the first intercepted argument; a null
            // ParamArray yields null here and the call is ignored.
            object arg0 = context.ParamArray?[0];

            var startInfo = arg0 as ProcessStartInfo;

            // Only the ArgumentList form is inspected here; a start info with no list entries has
            // nothing to check, so no tracking or snapshot work is done.
            if (startInfo == null || startInfo.ArgumentList.Count == 0)
            {
                return;
            }

            var trackCtx = new TrackingContext();

            // Exclusion is checked only after a tainted entry is found, because it needs the
            // tracking context filled by the search.
            if (TryFindTaintedArgumentList(startInfo.ArgumentList, ref context, trackCtx, out var trace))
            {
                if (!_exclusionManager.IsFindingExcluded(ref context, trackCtx, _rule.Name))
                {
                    // The builder may return null, in which case nothing is reported.
                    FindingSensors vulnerability = _vulnerabilityBuilder.Build(_rule.Name, trace, trackCtx.PreviousTraces);

                    if (vulnerability != null)
                    {
                        ReportVulnerability(vulnerability);
                    }
                }
            }
        }

        /// <summary>
        /// Returns at the first list entry that is both tracked and meets the tag requirements;
        /// later entries are not examined, so at most one event is built per call.
        /// </summary>
        private bool TryFindTaintedArgumentList(Collection<string> argumentList, ref DataflowContext context, TrackingContext tracking, out AssessEvent assessEvent)
        {
            string arg = null;
            AssessTrace trace = null;
            // With no assess context or trace map for this thread, nothing can be tracked and the
            // method returns false.
            ITraceMap map = _threadDataContainer.ThreadData.AssessContext?.TraceMap;

            if (map != null)
            {
                for (int i = 0; i < argumentList.Count; i++)
                {
                    arg = argumentList[i];
                    // Lookup is by the exact string instance or value held in the map; an entry
                    // not found there is treated as untracked.
                    if (map.TryGetValue(arg, out trace))
                    {
                        // @@Difference - Sensors checks for null tagRanges

                        // Evaluate the requirements for inbound arg
                        if (EvaluateTagRangeRequirements(_rule.Parameters[0], trace?.TopEvent.TagRanges))
                        {
                            // Set up tracking to describe encountered trace which may or may not have
                            // been the vulnerable event.  If it was vulnerable, the trace will be added
                            // to the tracking context later on.
                            tracking.AddTraceForParameter(trace, 0);

                            // Capture the method call for reporting
                            MethodSnapshot snapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, true, true);

                            // The start string will always be the first argument
                            SensorClrObject arg0 = snapshot.Args?.Length >= 1 ? snapshot.Args[0] : null;

                            // Without a captured first argument there is nothing to attach the
                            // trace to, so the search stops here rather than trying later entries.
                            if (arg0 == null)
                            {
                                assessEvent = default;
                                return false;
                            }

                            // We're reporting with arg copied into local var -its value may be lost
                            // until the report is complete, so we must set this flag.  If we don't, the captured
                            // event may contain a NULL instead of actual value of arg.
                            arg0.Tracked = true;

                            // The captured snapshot will reflect null for the argument that triggered the report
                            // so we should make the code more correct by reassigning it to the arg directly
                            arg0.Value = arg;

                            // The display code will look in this array to try to map trace data into the applicable
                            // places in the arguments array.  Since we're hijacking it to manually capture things,
                            // we need to set it to false in order to get the binding code to match up ranges.
                            // So we must also set the Hashcode, since this would ordinarily be done during advice
                            // @@Protect
                            arg0.NeedsHashCodeAppended = false;
                            // Set by hand because NeedsHashCodeAppended is false above; the range
                            // binding compares this hash against the reported string.
                            arg0.HashCode = arg.GetHashCode();

                            // Build the assess event that will be used with the FindingSensors we hope to build momentarily
                            assessEvent = new AssessEvent(snapshot, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, _rule)
                            {
                                // Calling ToString here can invoke very nasty advice!
                                Context = $"ProcessStartInfo.ArgumentList[{i}] = \"{arg}\""
                            };
                            // The event context names the matching index, e.g.
                            // "ProcessStartInfo.ArgumentList[2] = "x"", so the report shows which
                            // entry was tainted.
                            return true;
                        }
                    }
                }
            }

            // Reached when no map exists or no entry is both tracked and matching.
            assessEvent = default;
            return false;
        }

        /// <summary>
        /// Evaluates whether criteria are met to report a Finding event associated with this triggerRule and set of TagRanges.
        /// </summary>
        /// <param name="pattern">Pattern in send rules whose requirements will be evaluated against incoming tagRanges.</param>
        /// <param name="tagRanges">TagRanges that have been captured from invocation of intercepting method.</param>
        private static bool EvaluateTagRangeRequirements(ObjectPattern pattern, TagRanges tagRanges)
        {
            // Returns true when no tags are required or disallowed; otherwise true only if some
            // boundary has all required tags and none of the disallowed ones.
            int i;

            // Required tags may be the empty set.  If so, we can skip this section.
            // However, due to recent changes in the dataflow rules, the disallowed tags may be the empty set.
            // In that case, we should not skip, since rule author may have provided required tags and not disallowed tags
            if (pattern.RequiredTags.Length > 0 || pattern.DisallowedTags.Length > 0)
            {
                // Get all of the tag boundaries in %tagRanges
                if (tagRanges != null)
                {
                    // Each boundary is checked on its own, so a single matching boundary is enough
                    // even if others fail.
                    var rangeBoundaries = tagRanges.GetRangeBoundaries();

                    for (i = 0; i < rangeBoundaries.Count; i++)
                    {
                        var tags = tagRanges.GetTagsAtBoundary(rangeBoundaries[i]);
                        if (tags != null)
                        {
                            // Required tags are ones that must exist at method call points
                            if (pattern.MatchesAllRequiredTags(tags, pattern.RequiresTracked) &&
                                !pattern.MatchesAnyDisallowedTags(tags))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            else
            {
                return true;
            }
            // Also reached when tagRanges is null but the pattern names tags, so untagged traces
            // never match a restrictive pattern.
            return false;
        }

        private void ReportVulnerability(FindingSensors vulnerability)
        {
            // The message is built lazily, so the thread data is read only when debug logging is
            // on.
            Logger.Debug(() => $"Dataflow Finding '{vulnerability.RuleId}' for {_threadDataContainer.ThreadData.Request?.Uri ?? "unknown"}. Framework: {_threadDataContainer.ThreadData.RequestActivity?.Framework}");

            _vulnerabilityReporter.SendFinding(vulnerability, _threadDataContainer.ThreadData.Request, _threadDataContainer.ThreadData.RequestActivity,
                VulnerabilitySource.Dataflow);
        }
    }
}
