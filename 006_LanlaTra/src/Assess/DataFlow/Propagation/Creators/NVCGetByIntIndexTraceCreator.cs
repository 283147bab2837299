/*
 * Builds a propagation trace for reading a NameValueCollection entry by integer position. It then
 * labels the new top event with the source type of the event beneath it and with the key name at
 * that position. The name is recorded once per source type in the shared InputSources map. For
 * header sources other than Referer, CROSS_SITE tag ranges are removed from the top event.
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
using System.Collections.Specialized;
using System.Linq;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class NVCGetByIntIndexTraceCreator : SingleTargetTraceCreator
    {
        private readonly IAssessContext _assessContext;

        public NVCGetByIntIndexTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder
            , IAssessContext assessContext) : base(rule, tagCommand, traceBuilder)
        {
            _assessContext = assessContext;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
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
            // The first argument is the position that was read; Convert.ToInt32 turns the boxed
            // value into an int.
            var arg = Convert.ToInt32(top.Args[0].Value);
            // Casts ThisObject to NameValueCollection and maps the position to its key; with keys
            // "Host","Accept", position 1 gives "Accept".
            var headerName = ((NameValueCollection)context.ThisObject).Keys[arg];

            // Record the source type and the name associated with the type
            top.InputOriginSourceType = event1.InputOriginSourceType;
            top.InputOriginSourceName = headerName;

            // The first time a source type is seen, an empty list is created for it; later calls
            // get that same list back.
            var sources = _assessContext.InputSources.GetOrAdd(top.InputOriginSourceType, type => new List<string>());
            // The list is shared between calls, so Contains and Add must run under one lock to
            // keep each name listed once.
            lock (sources)
            {
                if (!sources.Contains(headerName))
                {
                    sources.Add(headerName);
                }
            }

            // The match on "Referer" ignores case, so "referer" also keeps its CROSS_SITE ranges.
            if (event1.InputOriginSourceType == Common.TeamServerMessages.Finding.Event.InputOriginSourceType.HTTP_HEADER &&
                !string.Equals(headerName, "Referer", StringComparison.OrdinalIgnoreCase))
            {
                top.TagRanges.TagRangeList.RemoveAll(tr => tr.Tag == "CROSS_SITE");
            }

            // The plan binds the changed trace to the target object.
            return new TraceUpdatePlan(target, trace);
        }
    }
}
