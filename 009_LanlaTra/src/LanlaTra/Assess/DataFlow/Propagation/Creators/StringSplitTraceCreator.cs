/*
 * Gives each piece of a split string its own trace by locating the piece inside the original
 * string and taking the matching span of the original's newest tag ranges. All pieces share one
 * snapshot of the source string and of the arguments, but each gets its own return snapshot, event
 * and trace, and pieces with no tags in their span are left untracked. The result is a plan that
 * pairs each piece with its trace.
 */
using DalteNo.Policy;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
	public class StringSplitTraceCreator : BaseTraceCreator
	{
		private readonly IStackTraceCache stackTraceCache;

		public StringSplitTraceCreator(DataFlowRule rule, IAssessContext assessContext, DalteNo.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache) : base(rule, assessContext, config, snapshotCreator)
		{
			this.stackTraceCache = stackTraceCache;
		}

		public override TraceUpdatePlan Create(ref DataFlowContext context, Tracking.TrackingContext tracking, object target)
		{
			AssessTrace tagPropagationContext = tracking.GetTraceForThis();
			while (tagPropagationContext != null)
			{
				// Requires a string array result and a string source; anything else yields no
				// plan.
				if (!(target is string[] results))
				{
					return null;
				}

				if (!(context.ThisObject is string fullString))
				{
					return null;
				}

				TraceUpdatePlan traceUpdatePlan = new TraceUpdatePlan();

				// Search position for the next piece, so repeated substrings map to successive
				// occurrences rather than all to the first.
				int offest = 0;
				var thisObject = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo.ClassType, false);
				thisObject.Tracked = true;

				var parameters = SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo.ParameterTypes, false);
				var baseTagRanges = tagPropagationContext.TopEvent.TagRanges;
				for (var i = 0; i < results.Length; i++)
				{
					var substring = results[i];
					// Empty pieces are skipped because they cover no characters and so carry no
					// tags.
					if (string.IsNullOrEmpty(substring))
					{
						continue;
					}

					// Ordinal search from the running position: splitting "a,b,a" on commas finds
					// the first "a" at 0, "b" at 2 and the second "a" at 4, not 0, because each
					// search resumes past the earlier pieces.
					var stringAt = fullString.IndexOf(substring, offest, System.StringComparison.Ordinal);
					offest = stringAt + substring.Length;
					if (stringAt == -1)
					{
						continue;
					}

					// Takes the base ranges over the piece's span, starting at its index and
					// running for its length.
					TagRanges newTags = ConstructTagRanges(baseTagRanges, stringAt, substring);
					if (newTags.HasTags() == false)
					{
						continue;
					}

					MethodSnapshot methodSnapshot = CreateMethodSnapshot(context, substring, thisObject, parameters);

					AssessEvent newEvent = CreateEvent(tracking, methodSnapshot, newTags);
					var newTrace = new AssessTrace(tracking.PreviousTraces, newEvent);
					// Records the new trace for this piece of the result.
					traceUpdatePlan.AddTrace(substring, newTrace);
				}

				return traceUpdatePlan;
			}

			return null;
		}

		private AssessEvent CreateEvent(TrackingContext tracking, MethodSnapshot methodSnapshot, TagRanges newTags)
		{
			AssessEvent newEvent = new AssessEvent(methodSnapshot, AssessContext.GetNewEventId(), tracking.PreviousTraces, Rule)
			{
				TagRanges = newTags
			};
			newEvent.AddOperationProperty(Rule.Operation);
			return newEvent;
		}

		private MethodSnapshot CreateMethodSnapshot(DataFlowContext context, string substring, SensorClrObject thisObject, SensorClrObject[] parameters)
		{
			// Each piece's snapshot differs only in its return value; the source and argument
			// snapshots are reused across pieces.
			SensorClrObject sensorReturn = SnapshotCreator.CreateObject(substring, "System.String", false);

			MethodSnapshot methodSnapshot = new MethodSnapshot(thisObject, parameters, sensorReturn, context.TimeUtcTicks,
				_shouldCaptureStackTraces ? context.GetStackTrace(stackTraceCache) : null);
			return methodSnapshot;
		}

		private static TagRanges ConstructTagRanges(TagRanges baseRanges, int stringAt, string substring)
		{
			var newTags = new TagRanges();
			newTags.Subset(baseRanges, stringAt, substring.Length);
			return newTags;
		}
	}
}
