/*
 * Detects command injection through ProcessStartInfo.ArgumentList when the instrumented
 * Process.StartCore method runs. The factory hands out a ProcessStartCoreTriggerAction only for
 * that exact signature. The action takes the first call parameter, walks its ArgumentList and
 * looks up each argument in the assess context's trace map. The first argument whose top event tag
 * ranges satisfy the rule's first object pattern is recorded in a TrackingContext and turned into
 * an AssessEvent built from a method snapshot. Exclusion is checked before a vulnerability is
 * built, and a built finding is sent to the reporter together with the current request.
 */
using System;
using System.Diagnostics;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.DataFlow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.Reporting;
using NLog;

namespace JalveMex.Assess.DataFlow.Trigger.CmdInjection
{
    public class NetCoreCmdInjectionTriggerActionFactory : ICmdInjectionTriggerActionFactory
    {
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IRequestContext _requestContext;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;

        public NetCoreCmdInjectionTriggerActionFactory(
            IAssessContext assessContext,
            ISnapshotCreator snapshotCreator,
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder)
        {
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
            _requestContext = requestContext;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _vulnerabilityBuilder = vulnerabilityBuilder;
        }

        public IDataFlowAction CreateTriggerActionHandler(TriggerRule rule)
        {
            // Exact ordinal string match on the full signature; any other rule, including an
            // overload or a differently formatted signature, yields null, so no action is
            // attached.
            if (rule.MethodSignature == "System.Boolean System.Diagnostics.Process.StartCore(System.Diagnostics.ProcessStartInfo)")
                return new ProcessStartCoreTriggerAction(rule, _assessContext, _snapshotCreator, _requestContext, _vulnerabilityReporter, _exclusionManager, _vulnerabilityBuilder);
            return null;
        }
    }

    /// <summary>
    /// Holds only the rule and the services it was created with; each Execute call makes its own
    /// TrackingContext, so no per-call state is kept in fields.
    /// </summary>
    public class ProcessStartCoreTriggerAction : IDataFlowAction
    {
        private readonly TriggerRule _rule;
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IRequestContext _requestContext;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;

        public ProcessStartCoreTriggerAction(
            TriggerRule rule,
            IAssessContext assessContext,
            ISnapshotCreator snapshotCreator,
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder)
        {
            _rule = rule;
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
            _requestContext = requestContext;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _vulnerabilityBuilder = vulnerabilityBuilder;
        }

        public void Execute(ref DataFlowContext context)
        {
            // This method expects a single ProcessStartInfo parameter.
            var paramArray = context.ParamArray;
            // A null parameter array, or a first parameter that is not a ProcessStartInfo, ends
            // the action with no finding.
            var paramStartInfo = paramArray != null ? paramArray[0] : null;
            if (!(paramStartInfo is ProcessStartInfo paramStartInfo2))
                return;

            // This action is specifically looking for ArgumentList tainted data.
            if (paramStartInfo2.ArgumentList.Count == 0)
                return;

            // The tracking context collects the matched trace, so the exclusion check and the
            // builder both see the same previous traces.
            var tracking = new TrackingContext();
            if (!TryFindTaintedArgumentList(paramStartInfo2.ArgumentList, ref context, tracking, out var assessEvent))
                return;
            // Exclusion is checked after a tainted argument is found, so the snapshot and event
            // have already been made even for findings that get dropped here.
            if (_exclusionManager.IsFindingExcluded(ref context, tracking, _rule.Name))
                return;

            // Build may return null, in which case nothing is reported.
            var vulnerability = _vulnerabilityBuilder.Build(_rule.Name, assessEvent, tracking.PreviousTraces);
            if (vulnerability == null)
                return;
            
            ReportVulnerability(vulnerability);
        }

        private bool TryFindTaintedArgumentList(
            System.Collections.ObjectModel.Collection<string> argumentList,
            ref DataFlowContext context,
            TrackingContext tracking,
            out AssessEvent assessEvent)
        {
            for (var i = 0; i < argumentList.Count; ++i)
            {
                var argument = argumentList[i];
                // Lookup uses the argument string itself as the key; an argument with no trace map
                // entry is skipped.
                if (_assessContext.TraceMap.TryGetValue(argument, out var trace))
                {
                    // Verify that this specific argument meets the CMDi criteria.
                    var pattern = _rule.Parameters[0];
                    // A null trace or top event gives null tag ranges, which fail any pattern that
                    // has required or disallowed tags.
                    var tags = trace?.TopEvent?.TagRanges;
                    if (!EvaluateTagRangeRequirements(pattern, tags))
                        continue;

                    // The trace is filed under parameter index 0, the ProcessStartInfo, not under
                    // the argument's list index.
                    tracking.AddTraceForParameter(trace, 0);

                    // Capture and store the taint snapshot.
                    var methodSnapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo);
                    // Args[0] of the snapshot is overwritten with the matching argument string
                    // instead of the ProcessStartInfo, so the event carries the tainted text and
                    // that string's hash.
                    methodSnapshot.Args[0].Tracked = true;
                    methodSnapshot.Args[0].Value = argument;
                    methodSnapshot.Args[0].NeedsHashCodeAppended = false;
                    methodSnapshot.Args[0].HashCode = argument.GetHashCode();
                    
                    // The context names the list slot; for example, a match at index 2 with value
                    // a;b gives ProcessStartInfo.ArgumentList[2] = "a;b".
                    assessEvent = new AssessEvent(methodSnapshot, _assessContext.GetNewEventId(), tracking.PreviousTraces, _rule)
                    {
                        Context = $"ProcessStartInfo.ArgumentList[{i}] = \"{argument}\""
                    };
                    
                    // Only the first matching argument produces an event; the arguments after it
                    // are not examined.
                    return true;
                }
            }

            assessEvent = null;
            return false;
        }

        /// <summary>
        /// Returns true when at least one range boundary carries tags that include every required
        /// tag and none of the disallowed ones.
        /// </summary>
        private static bool EvaluateTagRangeRequirements(ObjectPattern pattern, TagRanges tagRanges)
        {
            // A rule may not have an object pattern.
            if (pattern.RequiredTags.Length == 0 && pattern.DisallowedTags.Length == 0)
            {
                return true;
            }

            // If this object has no tag ranges, it cannot match an object pattern.
            if (tagRanges == null)
            {
                return false;
            }

            // Tags are judged per boundary, so required and disallowed tags must meet at the same
            // boundary; with required {A} and disallowed {B}, a boundary holding {A} matches even
            // if another boundary holds {A, B}.
            var boundaries = tagRanges.GetRangeBoundaries();
            for (var i = 0; i < boundaries.Count; ++i)
            {
                // Get tags at each boundary, and check if it meets object pattern requirements.
                var tags = tagRanges.GetTagsAtBoundary(boundaries[i]);
                // A boundary with null tags is skipped instead of failing the whole check.
                if (tags != null)
                {
                    if (pattern.MatchesAllRequiredTags(tags, pattern.RequiresTracked) && !pattern.MatchesAnyDisallowedTags(tags))
                    {
                        return true;
                    }
                }
                
            }
            
            return false;
        }

        private void ReportVulnerability(FindingSensors vulnerability)
        {
            var request = _requestContext.Current;
            // The message is built inside a lambda, and "unknown" stands in when there is no
            // current request or its URI is null.
            Logger.Debug(() => $"Dataflow Finding '{vulnerability.RuleId}' for {request?.Uri ?? "unknown"}. Framework: {request?.Activity?.Framework}");
            _vulnerabilityReporter.SendFinding(request, vulnerability);
        }

        private static readonly ILogger Logger =
            NLogManager.CreateLogger(nameof(ProcessStartCoreTriggerAction));
    }
}
