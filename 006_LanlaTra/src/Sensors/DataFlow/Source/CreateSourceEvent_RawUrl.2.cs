/*
 * Marks the query part of a raw URL string as an untrusted source. Everything after the first '?'
 * is tagged with UNTRUSTED and the rule's own tags, then recorded in the trace map. It skips
 * strings that are empty, have no '?', match the intern heuristic, or are already traced.
 */
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Utilities;

namespace LanlaTra.Sensors.DataFlow.Source
{
	public class CreateSourceEvent_RawUrl : ICreateSourceEvent
	{
		public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
		{
			var val = context.GetSpecifiedObject(rule.Target) as string;

			if (string.IsNullOrEmpty(val))
				return null;

			int firstQuestionMarkPos = val.IndexOf("?");

			if (firstQuestionMarkPos < 0)
				return null;

			// Zero-based
			int trackingStart = firstQuestionMarkPos + 1;

			if (trackingStart > val.Length)
				return null;

			//
			// if the string matches intern heuristic (is of length 0 or 1)
			// AND the string has not already been interned by dotnet,
			// ignore
			//
			if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(val))
				return null;

			AssessTrace trace;

			if (assessContext.TraceMap.TryGetValue(val, out trace))
			{
				return null;
			}

			// For "/p?x=1", '?' is at index 2, so tags cover indexes 3 through 5.
			TagRanges tranges = CreateTagRanges(rule, trackingStart, val.Length - 1);

			AssessEvent assessEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, val, assessContext);

			SourceTraceHelper.AddSourceTrace(val, assessEvent, tranges, assessContext);

			// Unlike the key/value source, this returns the event it created.
			return new AssessEvent[] { assessEvent };
		}

		private static TagRanges CreateTagRanges(SourceRule rule, int startIndex, int endIndex)
		{
			var tags = new TagRanges();

			tags.AddTagRange(startIndex, endIndex, "UNTRUSTED");

			for (var i = 0; i < rule.Tags.Length; i++)
			{
				tags.AddTagRange(startIndex, endIndex, rule.Tags[i]);
			}

			return tags;
		}
	}
}
