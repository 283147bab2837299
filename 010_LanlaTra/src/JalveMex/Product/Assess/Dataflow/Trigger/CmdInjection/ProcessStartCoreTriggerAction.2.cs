using System.Collections.ObjectModel;
using System.Diagnostics;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.Reporting;
using NLog;

namespace JalveMex.Product.Assess.DataFlow.Trigger.CmdInjection
{
    /// <summary>
    /// Trigger action for ProcessStartInfo dataflows.
    /// </summary>
    public class ProcessStartCoreTriggerAction : IDataFlowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProcessStartCoreTriggerAction");

        private readonly TriggerRule _rule;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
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

        public void Execute(ref DataFlowContext context)
        {
            // Only a ProcessStartInfo as the first argument is inspected; a null or empty
            // ParamArray, or any other first argument type, produces no finding.
            if (context.ParamArray?[0] is ProcessStartInfo processStartInfo)
            {
                // We only want to check if the process that is being started has something tainted in the input.  Only the
                // ArgumentList is inspected, so if nothing was added to it there is nothing to check and we can bail now.
                if (processStartInfo.ArgumentList.Count == 0)
                    return;

                var tracking = new TrackingContext();
                if (TryFindTaintedArgumentList(processStartInfo.ArgumentList, ref context, tracking, out var assessEvent))
                {
                    // Before we generate a vuln, make sure the inputs are not excluded by the user
                    if (_exclusionManager.IsFindingExcluded(ref context, tracking, _rule.Name))
                        return;

                    // We had a known source that flowed to a method call to a method which will trigger findings
                    var vulnerability = _vulnerabilityBuilder.Build(_rule.Name, assessEvent, tracking.PreviousTraces);

                    // If a finding was not built, we will ignore this finding.
                    if (vulnerability == null)
                        return;

                    ReportVulnerability(vulnerability);
                }
            }
        }

        private bool TryFindTaintedArgumentList(
            Collection<string> argumentList,
            ref DataFlowContext context,
            TrackingContext tracking,
            out AssessEvent assessEvent )
        {
            var assessContext = _threadDataContainer.ThreadData.AssessContext;

            var traceMap = assessContext?.TraceMap;
            if (traceMap == null)
            {
                assessEvent = null;
                return false;
            }

            for (var i = 0; i < argumentList.Count; i ++)
            {
                var parameter = argumentList[i];

                // Lookup is by the argument string itself, so an argument only counts as tainted
                // if that exact string instance or key is present in the trace map.
                if (!traceMap.TryGetValue(parameter, out var trace))
                    continue;

                // Only the first argument that meets the rule's tag requirements is reported;
                // later tainted arguments in the same list are not examined.
                if (EvaluateTagRangeRequirements(_rule.Parameters[0], trace?.TopEvent.TagRanges))
                {
                    // We actually had tracked input, so generate a complete assess event to send 
                    tracking.AddTraceForParameter(trace, 0);
                    // The snapshot is taken only after a tainted argument is found, so untainted
                    // process starts never pay for capturing the method call.
                    var snapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, includeReturnValue: true);

                    // If the snapshot has no first argument there is nothing to describe the
                    // finding with, so the whole check reports no taint.
                    var sensorClrObject = snapshot.Args?.Length >= 1 ? snapshot.Args[0] : null;
                    if (sensorClrObject == null)
                    {
                        assessEvent = null;
                        return false;
                    }

                    sensorClrObject.Tracked = true;

                    // All settings work just a bit different.  Since this is already all a string (no mapping) we just need to set the value and clear the HashCode
                    sensorClrObject.Value = parameter;
                    sensorClrObject.NeedsHashCodeAppended = false;
                    // The hash is that of the matched argument string, not the ProcessStartInfo,
                    // so the event points at the tainted string.
                    sensorClrObject.HashCode = parameter.GetHashCode();

                    assessEvent = new AssessEvent(
                        snapshot,
                        _eventIdProvider.GetNewEventId(),
                        tracking.PreviousTraces,
                        _rule)
                    {
                        Context = $"ProcessStartInfo.ArgumentList[{i}] = \"{parameter}\""
                    };

                    return true;
                }
            }

            assessEvent = null;

            return false;
        }

        /// <summary>
        /// Returns true when some range boundary carries all required tags and none of the
        /// disallowed ones; a rule with no tag requirements matches any tracked string, even one
        /// with null tag ranges.
        /// </summary>
        private static bool EvaluateTagRangeRequirements(ObjectPattern pattern, TagRanges tagRanges)
        {
            // Shortcut out of the complexity of the TagRanges if the rule does not have any requirements
            if (pattern.RequiredTags.Length == 0 && pattern.DisallowedTags.Length == 0)
                return true;

            // Once the rule has tag requirements, a string with no tag ranges can never satisfy
            // them.
            if (tagRanges == null)
                return false;

            var boundaries = tagRanges.GetRangeBoundaries();
            for (var i = 0;  i < boundaries.Count;  ++i)
            {
                var requiredTags = tagRanges.GetTagsAtBoundary(boundaries[i]);
                if (requiredTags == null)
                    continue;

                if (pattern.MatchesAllRequiredTags(requiredTags, pattern.RequiresTracked))
                {
                    if (!pattern.MatchesAnyDisallowedTags(requiredTags))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the finding together with the current request and activity, which may be null; the
        /// log falls back to "unknown" for a missing URI.
        /// </summary>
        private void ReportVulnerability(FindingSensors vulnerability)
        {
            var threadData = _threadDataContainer.ThreadData;
            Logger.Debug(() => $"Dataflow Finding '{vulnerability.RuleId}' for {threadData.Request?.Uri ?? "unknown"}. Framework: {threadData.RequestActivity?.Framework}");
            _vulnerabilityReporter
                .SendFinding(vulnerability, threadData.Request, threadData.RequestActivity, VulnerabilitySource.InstrumentationRule);
        }
    }
}
