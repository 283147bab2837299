/*
 * Handles StringBuilder length changes by rewriting the tags already on the builder itself rather
 * than producing a trace for a returned value. The tag command computes the new ranges; when it
 * yields none, the builder's trace is dropped from the trace map, otherwise a new event carrying
 * those ranges is appended to the builder's existing trace.
 */
using System.Collections.Generic;
using DalteNo.Policy;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
	public class StringBuilderSetLengthTraceCreator : BaseTraceCreator
	{
		private readonly ITagCommand tagCommand;

		public StringBuilderSetLengthTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IAssessContext assessContext, DalteNo.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator) : base(rule, assessContext, config, snapshotCreator)
		{
			this.tagCommand = tagCommand;
		}

		public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
		{
			//do not update the target, but update the source
			TagRanges newTags = this.tagCommand.Execute(ref context, tracking);
			// Null means no tagged ranges remain after the length change, so the builder stops
			// being tracked.
			if (newTags == null)
			{
				AssessContext.TraceMap.Remove(context.ThisObject);
				return null;
			}

			//only copy tags to THIS
			MethodSnapshot methodSnapshot = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, _shouldCaptureStackTraces, false);
			methodSnapshot.UpdateTracked(tracking);
			AssessEvent newEvent = new AssessEvent(methodSnapshot, AssessContext.GetNewEventId(), tracking.PreviousTraces, Rule)
			{
				TagRanges = newTags
			};
			newEvent.AddOperationProperty(Rule.Operation);
			tracking.GetTraceForThis().Events.Add(newEvent);
			// Null tells the caller there is no target to update; the change was made in place on
			// the builder's trace.
			return null;
		}
	}
}
