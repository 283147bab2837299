/*
 * Carries taint from a split string to each part of the result array. Create walks the parts in
 * order and finds each one in the source string, starting after the previous match. It then takes
 * the subset of the source's top-event tags over that position. Parts whose subset has no tags are
 * skipped; each remaining part gets a trace with its own propagation event, all sharing one
 * snapshot of the source and arguments.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{													 
	public class StringSplitTraceCreator: BaseTraceCreator
	{
		private readonly IEventIdProvider _eventIdProvider;
		private readonly IStackTraceCache _stackTraceCache;

		public StringSplitTraceCreator(DataFlowRule rule, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, IConfiguration config, ISnapshotCreator snapshotCreator, 
			IStackTraceCache stackTraceCache): 	base(rule, threadDataContainer, config, snapshotCreator)
		{
			_eventIdProvider = eventIdProvider;
			_stackTraceCache = stackTraceCache;
		}

		/// <summary>
		/// Returns null when the source has no trace, the result is not a string array or the
		/// instance is not a string.
		/// </summary>
		public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
		{
			var traceForThis = tracking.GetTraceForThis();
			if (traceForThis == null)
			{
				return null;
			}
			
			if (!(target is string[] newMembers))
			{
				return null;
			}

			var thisString = context.ThisObject as string;
			if (thisString == null)
			{		
				return null;
			}

			var plan = new TraceUpdatePlan();

			// Search start in thisString; it moves past each found part, so repeated parts map to
			// successive occurrences.
			var pos = 0; 
			var thisObject = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo?.ClassType);
			thisObject.Tracked = true;
			var args = SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo?.ParameterTypes);
			var sourceTagRanges = traceForThis.TopEvent.TagRanges;
			
			for (var i = 0; i < newMembers.Length; i++)	
			{
				var newMember = newMembers[i];
				// Empty parts are skipped before the search, so they do not move pos.
				if (string.IsNullOrEmpty(newMember))
				{
					continue;
				}
				
				// Example: splitting "a,bc" on ',' finds "a" at 0, so pos becomes 1, then "bc" at
				// 2, so pos becomes 4. "bc" therefore takes tags from positions 2 to 3.
				var index = thisString.IndexOf(newMember, pos, StringComparison.Ordinal);
				pos = index + newMember.Length;
				if (index == -1)
				{
					continue;
				}

				var tagRanges = CreateTagRanges(sourceTagRanges, index, newMember);
				if (!tagRanges.HasTags())
				{
					continue;
				}

				var method = CreateMethodSnapshot(context, newMember, thisObject, args);
				var evt = CreatePropagationEvent(tracking, method, tagRanges);
				var trace = new AssessTrace(tracking.PreviousTraces, evt);
				plan.AddTrace(newMember, trace);
			}
			
			return plan;
		}

		private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges newTags)
		{
			var evt = new AssessEvent(method, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, Rule)
			{
				TagRanges = newTags
			};
			evt.AddOperationProperty(Rule.Operation);
			return evt;
		}

		private MethodSnapshot CreateMethodSnapshot(DataFlowContext context, string splitString, SensorClrObject thisObject, SensorClrObject[] args)
		{
			// The result object for each part is recorded with the string type name.
			var resultObject = SnapshotCreator.CreateObject(splitString, typeof(string).FullName);
			var stacktrace = ShouldCaptureStackTraces ? context.GetStackTrace(_stackTraceCache) : null;
			return new MethodSnapshot(thisObject, args, resultObject, context.TimeUtcTicks, stacktrace);
		}

		private static TagRanges CreateTagRanges(TagRanges sourceTagRanges, int pos, string splitString)
		{
			var tagRanges = new TagRanges();
			// Fills the new ranges from the source ranges over the window given by pos and the
			// part's length; the result can be empty, which Create checks.
			tagRanges.Subset(sourceTagRanges, pos, splitString.Length);
			return tagRanges;
		}
	}
}
