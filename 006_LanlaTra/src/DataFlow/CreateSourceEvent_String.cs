using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	/// <summary>
	/// Tags one string as a source over all of its characters.
	/// </summary>
	public class CreateSourceEvent_String : ICreateSourceEvent
	{
		private DataPointer _sourceNamePointer;

		public CreateSourceEvent_String(SourceRule rule)
		{
			// This is set for sources that are native rules defined by methods, as they may also
			// contain the "source name", such that the inputOriginSourceName needs to be
			// overridden here
			if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Name()")
			{
				// For the CookieState name getter the returned string is also used as the source
				// name.
				_sourceNamePointer = rule.Target;
			}
		}

		public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
		{
			var target = context.GetSpecifiedObject(rule.Target) as string;
			// Empty strings cannot carry tag ranges.
			if (string.IsNullOrEmpty(target))
				return null;

			// Ignore strings that match heuristic for interned strings
			if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(target))
				return null;

			if (assessContext.TraceMap.TryGetValue(target, out var unused))  // don't really need the out param target
				return null;

			// The range ends at the last index, so "abc" is tagged from 0 to 2.
			var tagRanges = SourceTraceHelper.CreateTagRanges(rule, target.Length - 1);

			var newEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, target, assessContext);
			SetSourceNameIfSpecified(ref context, newEvent);
			SourceTraceHelper.AddSourceTrace(target, newEvent, tagRanges, assessContext);
			return new AssessEvent[] { newEvent };
		}

		private void SetSourceNameIfSpecified(ref DataFlowContext context, AssessEvent sourceEvent)
		{
			if (_sourceNamePointer == null)
				return;
			var sourceName = context.GetSpecifiedObject(_sourceNamePointer);
			if (sourceName == null)
				return;
			// A non-string return value leaves the source name unchanged.
			var sourceNameStr = sourceName as string;
			if (string.IsNullOrEmpty(sourceNameStr))
				return;
			sourceEvent.InputOriginSourceName = sourceNameStr;
		}
	}
}
