/*
 * Builds a propagation trace for reading a collection entry by string key. It copies the source
 * type from the event beneath the top one and takes the key argument as the origin name. The name
 * is added once per source type to the shared InputSources list. For HTTP header sources other
 * than "Referer", CROSS_SITE tag ranges are removed from the top event.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class NVCGetByStringIndexTraceCreator : SingleTargetTraceCreator
    {
        private readonly IAssessContext _assessContext;

        public NVCGetByStringIndexTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder
            , IAssessContext assessContext) : base(rule, tagCommand, traceBuilder)
        {
            _assessContext = assessContext;
        }

        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (trace == null)
            {
                return null;
            }
            // The event before the top one is read below, so fewer than two events is rejected.
            if (trace.Events.Count < 2)
            {
                return null;
            }

            // Find the get_Item context.ThisObject
            var event1 = trace.Events[trace.Events.Count - 2];

            // Find the name of the origin
            var top = trace.TopEvent;
            // The as-cast gives null for a key that is not a string; that null is then stored as
            // the name and added to the list.
            var headerName = context.ParamArray[0] as string;

            // Record the source type and the name associated with the type
            top.InputOriginSourceType = event1.InputOriginSourceType;
            top.InputOriginSourceName = headerName;

            // The list for a source type is created empty on first use and shared by all later
            // calls.
            var sources = _assessContext.InputSources.GetOrAdd(top.InputOriginSourceType, type => new List<string>());
            // The lock keeps the check and the add together, so concurrent calls cannot add the
            // same name twice.
            lock(sources)
            {
                if (!sources.Contains(headerName))
                {
                    sources.Add(headerName);
                }
            }

            // This is an ordinal, case-sensitive match: "referer" does not match here, so its
            // CROSS_SITE ranges are removed.
            if (event1.InputOriginSourceType == DalteNo.TeamServerMessages.Finding.Event.InputOriginSourceType.HTTP_HEADER &&
                headerName != "Referer")
            {
                top.TagRanges.TagRangeList.RemoveAll(tr => tr.Tag == "CROSS_SITE");
            }

            return new TraceUpdatePlan(target, trace);
        }
    }
}
