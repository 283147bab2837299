using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation.Propagators;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Builds a trace for a by-index NameValueCollection read. It resolves the index to the key
    /// name and records that name as the input origin. For header input, it filters the tag ranges
    /// by that name.
    /// </summary>
    public class NVCGetByIntIndexTraceCreator : SingleTargetTraceCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly INvcPropagationTagFilter _nvcPropagationTagFilter;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">The PropagatorRule to pass to the trace builder</param>
        /// <param name="tagCommand">The Tag Command to pass to the trace builder</param>
        /// <param name="traceBuilder">The trace builder instance</param>
        public NVCGetByIntIndexTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, IThreadDataContainer threadDataContainer, INvcPropagationTagFilter nvcPropagationTagFilter)
            : base(rule, tagCommand, traceBuilder)
        {
            _threadDataContainer = threadDataContainer;
            _nvcPropagationTagFilter = nvcPropagationTagFilter;
        }

        /// <summary>
        /// Creates a new trace to prepare for the adding a propagation event.
        /// </summary>
        /// <param name="context">The DataFlow context</param>
        /// <param name="tracking">The trace tracking info to pass to the trace builder</param>
        /// <param name="target">The target to pass to the trace builder</param>
        /// <returns>A trace update plan with the new trace</returns>
        public override TraceUpdatePlan Create(
            ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var newTrace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            AssessTrace curTrace = newTrace;

            if (curTrace is null)
            {
                return null;
            }

            IReadOnlyList<AssessEvent> events = curTrace.GetEventsSnapshot();
            if (events.Count < 2)
            {
                return null;
            }

            AssessEvent lastEvent = events[events.Count - 2];
            AssessEvent topEvent = curTrace.TopEvent;
            // The index is read from the first captured argument. A missing argument converts null
            // to 0, so the first key is used.
            int index = Convert.ToInt32(topEvent.Args?[0]?.Value);
            // The name is null when the instance is not a NameValueCollection. An out-of-range
            // index throws here.
            string name = (context.ThisObject as NameValueCollection)?.Keys[index];

            topEvent.InputOriginSourceType = lastEvent.InputOriginSourceType;
            topEvent.InputOriginSourceName = name;

            // There is one shared name list per source type for the request. This assumes
            // InputSources is a ConcurrentDictionary, in which case GetOrAdd may run the factory
            // more than once but only one list is kept.
            List<string> typeList =
                _threadDataContainer.ThreadData.AssessContext?.InputSources.GetOrAdd(topEvent.InputOriginSourceType, (type) => new List<string>());
            Debug.Assert(typeList is not null);

            if (typeList is not null)
            {
                // The list is a plain List, so the duplicate check and the add must stay under the
                // same lock.
                lock (typeList)
                {
                    if (!typeList.Contains(name))
                    {
                        typeList.Add(name);
                    }
                }
            }

            // Header tag filtering needs the header name and tag ranges. Events without tag ranges
            // are left unfiltered.
            if (lastEvent.InputOriginSourceType == InputOriginSourceType.HEADER && topEvent.TagRanges is not null)
            {
                _nvcPropagationTagFilter.FilterHeaderTagRanges(name, topEvent.TagRanges.TagRangeList);
            }

            return new TraceUpdatePlan(target, curTrace);
        }
    }
}
