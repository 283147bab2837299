/*
 * Handles an integer-index read from a NameValueCollection. It builds a propagation trace,
 * resolves the index to the collection's key, and gives the newest event that key as its source
 * name and the previous event's source type. The key is recorded once per source type in the
 * assess context's input sources. For header-origin data, the event's tag ranges go with the key
 * to the NVC tag filter. Returns null when the builder gives no trace or fewer than two events.
 */
using System;
using System.Collections.Specialized;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    /// <summary>
    /// Trace creator specialization for <see cref="NameValueCollection"/> methods such as
    /// the getter to the collection by index, which requires us to de-tag ranges that don't
    /// apply anymore, and populate the event with the key name that corresponds to the 'this'.
    /// </summary>
    public class NVCGetByIntIndexTraceCreator : SingleTargetTraceCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly INvcPropagationTagFilter _nvcPropagationTagFilter;

        /// <inheritdoc />
        public NVCGetByIntIndexTraceCreator(
            PropagatorRule rule,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            IThreadDataContainer threadDataContainer,
            INvcPropagationTagFilter nvcPropagationTagFilter)
            : base(rule, tagCommand, traceBuilder)
        {
            _threadDataContainer = threadDataContainer;
            _nvcPropagationTagFilter = nvcPropagationTagFilter;
        }

        /// <inheritdoc />
        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            if (TraceBuilder.Create(Rule, ref context, tracking, TagCommand) is { } trace
                && trace.GetEventsSnapshot() is { Count: >= 2 } events)
            {
                var prevEvent = events[^2];
                var topEvent = trace.TopEvent;
                // Convert.ToInt32 turns a null argument value into 0, so a missing argument reads
                // the first key; a value of 3 or "3" gives index 3.
                var arg = Convert.ToInt32(topEvent.Args?[0]?.Value);
                // The key stays null when the receiver is not a NameValueCollection.
                var key = (context.ThisObject as NameValueCollection)?.Keys[arg];
                topEvent.InputOriginSourceType = prevEvent.InputOriginSourceType;
                topEvent.InputOriginSourceName = key;

                if (_threadDataContainer.ThreadData.AssessContext?.InputSources
                    .GetOrAdd(topEvent.InputOriginSourceType, type => new System.Collections.Generic.List<string>()) is { } keyList)
                {
                    // The list is shared through the context, so it is locked, and the check
                    // before adding keeps each key in it once.
                    lock (keyList)
                    {
                        if (!keyList.Contains(key))
                        {
                            keyList.Add(key);
                        }
                    }
                }

                // Filtering runs only when the prior event is a header source and tag ranges
                // exist; data from other origins keeps its ranges unchanged.
                if (prevEvent.InputOriginSourceType == InputOriginSourceType.HEADER && topEvent.TagRanges != null)
                {
                    _nvcPropagationTagFilter.FilterHeaderTagRanges(key, topEvent.TagRanges.TagRangeList);
                }

                return new TraceUpdatePlan(target, trace);
            }

            return null;
        }
    }
}
