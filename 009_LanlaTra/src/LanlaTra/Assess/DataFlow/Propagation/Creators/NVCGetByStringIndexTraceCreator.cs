using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// An NVC get trace that retrievals an item in an NVC by index
    /// </summary>
    public class NVCGetByStringIndexTraceCreator : SingleTargetTraceCreator
    {
        /// <summary>
        /// Assess context
        /// </summary>
        private readonly IAssessContext AssessContext;

        /// <summary>
        /// The N V C get by string index trace creator constructor
        /// </summary>
        /// <param name="rule">Propagator rule</param>
        /// <param name="tagCommand">Command to execute to create the trace</param>
        /// <param name="traceBuilder">Trace builder</param>
        /// <param name="assessContext">Assess Context</param>
        public NVCGetByStringIndexTraceCreator(
            PropagatorRule rule,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            IAssessContext assessContext) : base(rule, tagCommand, traceBuilder)
        {
            AssessContext = assessContext;
        }

        /// <summary>
        /// Creates a trace for the String returned from the NVC get operation.
        ///
        /// If the operation retrieved tainted data, the associated input type and input key are tracked in the AssessEvent InputOriginSourceType and InputOriginSourceName
        /// respectively. This is used at detection time to get the appropriate remediation.
        ///
        /// This creator removes CROSS_SITE from the traces for headers other than Referer.
        /// </summary>
        /// <param name="context">Data flow context</param>
        /// <param name="tracking">Tracking context</param>
        /// <param name="target">Target of the trace</param>
        /// <returns>Trace update plan</returns>
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // The builder returns null when the input is untagged, the result carries no tags, or
            // nothing was tracked before, so no trace is made in those cases.
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (trace == null)
            {
                return null;
            }

            if (trace.Events.Count < 2)
            {
                return null;
            }
            
            // The event below the top one belongs to the collection being read. Its source type is
            // copied so the returned value keeps the origin of the collection.
            var priorEvent = trace.Events[trace.Events.Count - 2];
            var nvcGetEvent = trace.TopEvent;

            // For the string indexer the first argument is already the key name. A non-string
            // argument gives a null name.
            var nvcKey = context.ParamArray[0] as string;
            nvcGetEvent.InputOriginSourceType = priorEvent.InputOriginSourceType;
            nvcGetEvent.InputOriginSourceName = nvcKey;

            // Keys are recorded per source type in the shared assess context. The list for a type
            // is created the first time that type is seen.
            var trackedKeys = AssessContext.InputSources.GetOrAdd(nvcGetEvent.InputOriginSourceType, x => new List<string>());

            // The same list can be reached from concurrent calls, so the check and the add run
            // under its lock. This keeps each key in the list only once.
            lock (trackedKeys)
            {
                if (!trackedKeys.Contains(nvcKey))
                {
                    trackedKeys.Add(nvcKey);
                }
            }

            // Header values lose the CROSS_SITE tag unless the key is Referer. The comparison is
            // ordinal and ignores case.
            if (priorEvent.InputOriginSourceType == InputOriginSourceType.HEADER &&
                !string.Equals(nvcKey, "Referer", StringComparison.OrdinalIgnoreCase))
            {
                nvcGetEvent.TagRanges.TagRangeList.RemoveAll(tagRange => tagRange.Tag == "CROSS_SITE");
            }

            return new TraceUpdatePlan(target, trace);
        }
    }
}
