/*
 * Builds a propagation trace for a cookie value read and records the cookie name as an input
 * source. The trace must have a parent event. The top event then takes the parent's source type
 * and uses the first call argument as its source name. That name is added once to the per-thread
 * list of input names for the type. Returns null when no trace is built or the trace has no parent
 * event.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using static System.Threading.Monitor;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class CookieValueTraceCreator : SingleTargetTraceCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public CookieValueTraceCreator(DataFlowRule rule, TagCommands.ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder, IThreadDataContainer threadDataContainer) :
            base(rule, tagCommand, traceBuilder) =>
            _threadDataContainer = threadDataContainer;

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (trace is null)
            {
                return null;
            }

            // If the AssessEvents on the trace has a length of less than 2, the parent trace is not
            // present, and nothing should be done.
            var traceTopTwoEvents = trace.GetEventsSnapshot();
            if (traceTopTwoEvents.Count < 2)
            {
                return null;
            }

            var topEvent = trace.TopEvent;
            var cookieName = context.ParamArray[0] as string;

            // The event just before the top one is the parent; with events [p, t], Count is 2 and
            // index 0 gives p.
            var parentTraceEvent = traceTopTwoEvents[traceTopTwoEvents.Count - 2];
            topEvent.InputOriginSourceType = parentTraceEvent.InputOriginSourceType;
            topEvent.InputOriginSourceName = cookieName;

            // The result is null when the thread has no assess context; recording is then skipped,
            // but the plan is still returned.
            var cookieNames =
                _threadDataContainer.ThreadData.AssessContext?.InputSources.GetOrAdd(
                    topEvent.InputOriginSourceType, type => new List<string>());
            if (cookieNames != null)
            {
                var locker = cookieNames;
                var lockWasTaken = false;
                try
                {
                    // The list instance itself is the lock; lockWasTaken lets the finally block
                    // release it only if Enter actually acquired it.
                    Enter(locker, ref lockWasTaken);
                    // The Contains check keeps each name in the list at most once, even across
                    // repeated reads of the same cookie.
                    if (cookieNames.Contains(cookieName) == false)
                    {
                        cookieNames.Add(cookieName);
                    }
                }
                finally
                {
                    if (lockWasTaken)
                    {
                        Exit(locker);
                    }
                }
            }

            return new TraceUpdatePlan(target, trace);
        }
    }
}
