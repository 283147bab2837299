/*
 * Marks each element of a string array selected by the rule's target as its own source. Every
 * non-empty element not already in the trace map gets a source event, tagged up to its last
 * character, and its own trace.
 */
using System.Collections.Generic;
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	public class CreateSourceEvent_StringArray : ICreateSourceEvent
	{
		public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
		{
			var target = context.GetSpecifiedObject(rule.Target) as string[];
			if (target == null)
				return null;

			var newEvents = new List<AssessEvent>();
			for (int i = 0; i < target.Length; i++)
			{
				var item = target[i];
				if (!string.IsNullOrEmpty(item) && !assessContext.TraceMap.TryGetValue(item, out var unused))  // don't really need the out param target
				{
					var tagRanges = SourceTraceHelper.CreateTagRanges(rule, item.Length - 1);
					var newEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, item, assessContext);
					SourceTraceHelper.AddSourceTrace(item, newEvent, tagRanges, assessContext);
					newEvents.Add(newEvent);
				}
			}

			// The array is empty when no element qualifies; null is returned only when the target
			// is not a string array.
			return newEvents.ToArray();
		}
	}
}
