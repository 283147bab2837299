/*
 * Builds a propagation trace for a cookie-value read and sets its newest event's origin source
 * type from the event before it and its source name from the call's first argument. That name is
 * also added, once, to the assess context's per-type input-source list. A list obtained through
 * GetOrAdd may be shared with other traces, so it is changed under a lock. No plan is returned if
 * no trace is built or it has fewer than two events.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy;
using LanlaTra.Sensors.DataFlow;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class CookieValueTraceCreator : SingleTargetTraceCreator
    {

        private readonly IAssessContext _assessContext;

        public CookieValueTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, IAssessContext assessContext)
            : base(rule, tagCommand, traceBuilder)
        {
            _assessContext = assessContext;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (trace is null) return null;

            if (trace.Events.Count < 2)  // this should not happen, but if it does, do not continue!!
                return null;

            var evt = trace.TopEvent;
            // The "as" cast yields null when the first argument is not a string, and that null is
            // what gets stored and recorded.
            var cookieName = context.ParamArray[0] as string;

            // Index Count-2 is the event just before the top one, which is why at least two events
            // are required above.
            var previousEvent = trace.Events[trace.Events.Count - 2];
            evt.InputOriginSourceType = previousEvent.InputOriginSourceType;
            evt.InputOriginSourceName = cookieName;

            var cookieNames = _assessContext.InputSources.GetOrAdd(evt.InputOriginSourceType, type => new List<string>());
            lock (cookieNames)
            {
                // Keeping the check and the add inside one lock stops two concurrent callers from
                // both adding the same name.
                if (!cookieNames.Contains(cookieName))
                    cookieNames.Add(cookieName);
            }

            return new TraceUpdatePlan(target, trace);
        }
    }
}
