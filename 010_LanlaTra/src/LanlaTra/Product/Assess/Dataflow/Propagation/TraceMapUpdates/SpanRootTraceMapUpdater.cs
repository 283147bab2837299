using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates
{
    /// <summary>
    /// Records a span slice's trace under its member id, and then re-keys the same taint onto the
    /// array backing that span. Prior traces for either key are merged in and replaced.
    /// </summary>
    public class SpanRootTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public SpanRootTraceMapUpdater(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public void UpdateTraceMap(TraceUpdatePlan plan)
        {
            // Only the first planned update is applied. Every path leaves the loop after one pass,
            // by return or break.
            while (plan.HasUpdate)
            {
                var update = plan.Updates[0];
                var trace = update.Trace;

                // Don't update if we've exceeded the event limit
                if (trace.EventsCount >= PropagationHelper.EventLimit)
                {
                    return;
                }

                // The target must be a (member id, slice start, slice length) tuple. Any other
                // shape leaves the map untouched.
                if (!(update.Target is Tuple<long, int, int> target))
                {
                    return;
                }

                var (memberId, spanStartIndex, spanSliceLength) = target;

                var threadData = _threadDataContainer.ThreadData;
                var assessContext = threadData.AssessContext;
                var traceMap = assessContext?.TraceMap;

                // Then remove the parent trace for this object if present
                AssessTrace parentTrace = null;
                if (traceMap != null)
                {
                    // The old trace is taken out before the new one is added, so the key holds
                    // only the newest trace. Its ranges are merged in below.
                    if (traceMap.TryGetValue(memberId, out parentTrace))
                    {
                        // Remove this trace from this key->trace mapping
                        traceMap.Remove(memberId);
                    }
                }

                // Runs even when no map exists. The new event's ranges are still shifted by the
                // slice start.
                UpdateTagRangesForParent(trace.TopEvent.TagRanges, parentTrace, spanStartIndex, spanSliceLength);

                if (traceMap != null)
                {
                    // Add the span slice -> trace mapping
                    traceMap.Add(memberId, trace);
                }

                if (traceMap == null)
                {
                    return;
                }

                // Look for existing span trace to extend
                if (!traceMap.TryGetBackingArray(memberId, out var backingSpanArray, out var startIndex, out var length))
                {
                    return;
                }

                // Remove the parent trace for this span if present
                var parentSpanTrace = default(AssessTrace);
                if (traceMap != null)
                {
                    if (traceMap.TryGetValue(backingSpanArray, out parentSpanTrace))
                    {
                        // Remove this trace from this key->trace mapping
                        if (traceMap != null)
                        {
                            traceMap.Remove(backingSpanArray);
                        }
                    }
                }

                // Copy the top event so its tag ranges can be updated for the backing array
                var topEvent = trace.TopEvent;
                // Built as a new event so the ranges can be shifted by the backing offset. Whether
                // this leaves the slice trace's ranges untouched depends on the constructor
                // copying them.
                var backingEvent = new AssessEvent(topEvent.Method,
                    topEvent.ObjectId,
                    topEvent.ParentObjectIds,
                    topEvent.EventTypeDescription,
                    topEvent.EventType,
                    topEvent.Signature,
                    topEvent.SourceDescription,
                    topEvent.TargetDescription,
                    topEvent.TagRanges);

                // The start and length here come from the backing array lookup, not from the
                // slice. For example, a slice at 4 in an array mapped at 10 is offset by 10 here.
                UpdateTagRangesForParent(backingEvent.TagRanges, parentSpanTrace, startIndex, length);

                // The backing trace is derived from the slice trace, so both keys share one
                // history up to this event.
                var backingTrace = new AssessTrace(trace, backingEvent);

                // Move src object ID -> backing trace mapping
                if (traceMap != null)
                {
                    traceMap.Add(backingSpanArray, backingTrace);
                }

                break;
            }
        }

        /// <summary>
        /// Merges the parent's ranges in front of the new ones. Ranges inside the slice window are
        /// removed first so they are not counted twice. With a null tagRanges nothing is done.
        /// </summary>
        private static void UpdateTagRangesForParent(TagRanges tagRanges, AssessTrace previousTrace, int spanStartIndex, int spanSliceLength)
        {
            // Get rid of any tag ranges in the previous trace that are covered by the new event
            var key = default(TagRange);
            if (tagRanges != null)
            {
                if (previousTrace != null)
                {
                    foreach (var tagRange in previousTrace.TopEvent.TagRanges.TagRangeList)
                    {
                        // Only subsets that fall inside [start, start + length) are removed.
                        // Ranges outside the window are kept and merged in below.
                        if (tagRange.TryCreateSubset(spanStartIndex, spanSliceLength, out key))
                        {
                            tagRanges.TagRangeList.Remove(key);
                        }
                    }

                    // Insert a beginning TagRange to mark the end of this tainted string
                    if (spanStartIndex != 0)
                    {
                        tagRanges.Insert(0, spanStartIndex);
                    }


                    // append remaining ranges from parent
                    if (previousTrace.TopEvent.TagRanges.TagRangeList.Count > 0)
                    {
                        // Parent ranges go to the front, ahead of the marker inserted just above,
                        // so the list starts with the inherited ranges.
                        tagRanges.TagRangeList.InsertRange(0, previousTrace.TopEvent.TagRanges.TagRangeList);
                    }
                }
                else
                {
                    // Insert a beginning TagRange to mark the end of this tainted string
                    if (spanStartIndex != 0)
                    {
                        tagRanges.Insert(0, spanStartIndex);
                    }
                }
            }
        }
    }
}
