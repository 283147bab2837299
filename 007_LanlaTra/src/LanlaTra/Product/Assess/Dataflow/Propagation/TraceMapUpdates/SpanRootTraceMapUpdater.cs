/*
 * Writes a propagated trace into the thread's trace map for a span target, given as a tuple of a
 * long key, a start index and a slice length. The trace is stored under the key after tag ranges
 * from the key's previous trace are merged in. If the map then resolves the key to a backing array
 * with its own start and length, the array's entry is replaced by a trace built on a new event
 * made from the top event's fields, merged against the array's previous trace. Nothing happens for
 * an empty plan, a trace at the event limit, or any other target type.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
namespace LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates
{
	public class SpanRootTraceMapUpdater : IPropagatorTraceMapUpdater
	{
		public SpanRootTraceMapUpdater(IThreadDataContainer threadDataContainer)
		{
			this._threadDataContainer = threadDataContainer;
		}

		public void UpdateTraceMap(TraceUpdatePlan plan)
		{
			if (!plan.HasUpdate)
			{
				return;
			}
			// Only the first update of the plan is used.
			TraceUpdate traceUpdate = plan.Updates[0];
			AssessTrace assessTrace = traceUpdate.Trace;
			if (assessTrace.EventsCount >= PropagationHelper.EventLimit)
			{
				return;
			}
			Tuple<long, int, int> tuple = traceUpdate.Target as Tuple<long, int, int>;
			if (tuple == null)
			{
				return;
			}
			long item = tuple.Item1;
			int item2 = tuple.Item2;
			int item3 = tuple.Item3;
			ITraceMap traceMap = this._threadDataContainer.ThreadData.AssessContext?.TraceMap;
			AssessTrace assessTrace2 = null;
			// The old trace is taken out and kept so its ranges can be merged in before the new
			// trace is added.
			if (traceMap != null && traceMap.TryGetValue(item, out assessTrace2))
			{
				traceMap.Remove(item);
			}
			SpanRootTraceMapUpdater.UpdateTagRangesForParent(assessTrace.TopEvent.TagRanges, assessTrace2, item2, item3);
			if (traceMap != null)
			{
				traceMap.Add(item, assessTrace);
			}
			Array array;
			int num;
			int num2;
			if (traceMap == null || !traceMap.TryGetBackingArray(item, out array, out num, out num2))
			{
				return;
			}
			AssessTrace assessTrace3 = null;
			if (traceMap != null && traceMap.TryGetValue(array, out assessTrace3) && traceMap != null)
			{
				traceMap.Remove(array);
			}
			AssessEvent assessEvent = assessTrace.TopEvent;
			AssessEvent assessEvent2 = new AssessEvent(assessEvent.Method, assessEvent.ObjectId, assessEvent.ParentObjectIds, assessEvent.EventTypeDescription, assessEvent.EventType, assessEvent.Signature, assessEvent.SourceDescription, assessEvent.TargetDescription, assessEvent.TagRanges);
			SpanRootTraceMapUpdater.UpdateTagRangesForParent(assessEvent2.TagRanges, assessTrace3, num, num2);
			AssessTrace assessTrace4 = new AssessTrace(assessTrace, assessEvent2);
			if (traceMap != null)
			{
				traceMap.Add(array, assessTrace4);
			}
		}

		/// <summary>
		/// Merges previousTrace's ranges into tagRanges for a span at spanStartIndex of length
		/// spanSliceLength. Subsets of the previous ranges over the span are removed, a nonzero
		/// start is passed to Insert, and the previous ranges go to the front of the list. A null
		/// tagRanges does nothing.
		/// </summary>
		private static void UpdateTagRangesForParent(TagRanges tagRanges, AssessTrace previousTrace, int spanStartIndex, int spanSliceLength)
		{
			if (tagRanges == null)
			{
				return;
			}
			TagRanges tagRanges2 = ((previousTrace != null) ? previousTrace.TopEvent.TagRanges : null);
			if (tagRanges2 != null)
			{
				for (int i = 0; i < previousTrace.TopEvent.TagRanges.TagRangeList.Count; i++)
				{
					TagRange tagRange = previousTrace.TopEvent.TagRanges.TagRangeList[i];
					TagRange tagRange2;
					if (tagRange.TryCreateSubset(spanStartIndex, spanSliceLength, out tagRange2))
					{
						tagRanges.TagRangeList.Remove(tagRange2);
					}
				}
				if (spanStartIndex != 0)
				{
					tagRanges.Insert(0, spanStartIndex);
				}
				if (previousTrace.TopEvent.TagRanges.TagRangeList.Count > 0)
				{
					tagRanges.TagRangeList.InsertRange(0, previousTrace.TopEvent.TagRanges.TagRangeList);
				}
				return;
			}
			if (spanStartIndex != 0)
			{
				tagRanges.Insert(0, spanStartIndex);
			}
		}

		private readonly IThreadDataContainer _threadDataContainer;
	}
}
