using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Common.Models;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Propagators;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Builds a cookie-value trace and records the cookie name as the top event's input origin. The
    /// name is also added to the per-request list of input source names for that source type.
    /// </summary>
    public class CookieValueTraceCreator: SingleTargetTraceCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">The DataFlow rule to pass to the trace builder</param>
        /// <param name="tagCommand">The Tag Command to pass to the trace builder</param>
        /// <param name="traceBuilder">The trace builder instance</param>
        public CookieValueTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, IThreadDataContainer threadDataContainer)
            : base (rule, tagCommand, traceBuilder)
            => _threadDataContainer = threadDataContainer;

        /// <summary>
        /// Creates a new trace to prepare for the adding a propagation event.
        /// </summary>
        /// <param name="context">The DataFlow context</param>
        /// <param name="tracking">The trace tracking info to pass to the trace builder</param>
        /// <param name="target">The target to pass to the trace builder</param>
        /// <returns>A trace update plan with the new trace</returns>
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var newTrace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            AssessTrace curTrace = newTrace;

            if (curTrace is null)
            {
                return null;
            }

            IReadOnlyList<AssessEvent> events = curTrace.GetEventsSnapshot();
            // At least two events are needed because the origin type is copied from the event just
            // below the top.
            if (events.Count < 2)
            {
                return null;
            }

            AssessEvent lastEvent = events[events.Count - 2];
            AssessEvent topEvent = curTrace.TopEvent;

            // The cookie name is taken from the first call argument. It is null if that argument
            // is not a string, and a null name is still recorded.
            string name = context.ParamArray[0] as string;

            topEvent.InputOriginSourceType = lastEvent.InputOriginSourceType;
            topEvent.InputOriginSourceName = name;

            // GetOrAdd gives one shared list per source type. This assumes InputSources is a
            // ConcurrentDictionary, in which case the factory may run more than once under
            // contention but only one list is kept.
            List<string> typeList =
                _threadDataContainer.ThreadData.AssessContext?.InputSources.GetOrAdd(topEvent.InputOriginSourceType, (type) => new List<string>());
            Debug.Assert(typeList is not null);

            if (typeList is not null)
            {
                // The list is a plain List, so the check-then-add must stay inside the lock to
                // avoid duplicate names when threads race.
                lock(typeList)
                {
                    if (!typeList.Contains(name))
                    {
                        typeList.Add(name);
                    }
                }
            }

            return new TraceUpdatePlan(target, curTrace);
        }
    }
}
