/*
 * Builds a propagation trace for reading a NameValueCollection entry by integer position and ties
 * the result to the key at that position. The trace must have a parent event. The top event then
 * inherits the parent's source type and takes the key as its source name. The key is recorded once
 * in the per-thread input list for that type, and for header sources the top event's tag ranges
 * are filtered by the key. Returns null when no trace or no parent event exists.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class NVCGetByIntIndexTraceCreator : SingleTargetTraceCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;

        private readonly INvcPropagationTagFilter _nvcPropagationTagFilter;

        public NVCGetByIntIndexTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, IThreadDataContainer threadDataContainer, INvcPropagationTagFilter nvcPropagationTagFilter) :
            base(rule, tagCommand, traceBuilder)
        {
            _threadDataContainer = threadDataContainer;
            _nvcPropagationTagFilter = nvcPropagationTagFilter;
        }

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

            var parentTraceEvent = traceTopTwoEvents[traceTopTwoEvents.Count - 2];
            var topEvent = trace.TopEvent;

            // The position comes from the first captured argument of the top event;
            // Convert.ToInt32 turns a null value into 0, so a missing argument reads the first
            // key.
            var index = Convert.ToInt32(topEvent.Args?[0]?.Value);
            // For example, index 2 on keys [a, b, c] gives c; an instance that is not a
            // NameValueCollection gives a null name.
            var inputSourceName = (context.ThisObject as NameValueCollection)?.Keys[index];
            topEvent.InputOriginSourceType = parentTraceEvent.InputOriginSourceType;
            topEvent.InputOriginSourceName = inputSourceName;

            var inputNames =
                _threadDataContainer.ThreadData.AssessContext?.InputSources.GetOrAdd(
                    topEvent.InputOriginSourceType, type => new List<string>());
            if (inputNames != null)
            {
                var locker = inputNames;
                var lockWasTaken = false;
                try
                {
                    // The list instance is the lock and is released in finally only if Enter took
                    // it, so duplicate checks and adds do not interleave with other holders of the
                    // same lock.
                    System.Threading.Monitor.Enter(locker, ref lockWasTaken);
                    if (inputNames.Contains(inputSourceName) == false)
                    {
                        inputNames.Add(inputSourceName);
                    }
                }
                finally
                {
                    if (lockWasTaken)
                    {
                        System.Threading.Monitor.Exit(locker);
                    }
                }
            }

            // Filter the header tag ranges of the event
            if (parentTraceEvent.InputOriginSourceType == InputOriginSourceType.HEADER && topEvent.TagRanges != null)
            {
                // Runs after the name has been recorded and passes the header name together with
                // the top event's range list to the filter.
                _nvcPropagationTagFilter.FilterHeaderTagRanges(inputSourceName, topEvent.TagRanges.TagRangeList);
            }
            

            return new TraceUpdatePlan(target, trace);
        }
    }
}
