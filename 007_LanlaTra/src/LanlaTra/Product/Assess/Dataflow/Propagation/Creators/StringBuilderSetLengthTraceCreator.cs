/*
 * Updates taint after a StringBuilder length change. The tag command recomputes the tags, and an
 * event is added to the builder's current trace instead of returning a new trace.
 */
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{							
	public class StringBuilderSetLengthTraceCreator : BaseTraceCreator
	{
		private readonly ITagCommand _tagCommand;
		private readonly IEventIdProvider _eventIdProvider;

		public StringBuilderSetLengthTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, IConfiguration config, ISnapshotCreator snapshotCreator): base(rule, threadDataContainer, config, snapshotCreator)
		{
			_tagCommand = tagCommand;
			_eventIdProvider = eventIdProvider;
		}

		public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
		{
			var tagRanges = _tagCommand.Execute(ref context, tracking);
			// Only a null result drops tracking, by removing the builder from the thread's trace
			// map. An empty but non-null TagRanges still records an event.
			if (tagRanges == null)
			{
				if (context.ThisObject != null)
				{
					var threadData = ThreadDataContainer.ThreadData;
					var traceMap = threadData.AssessContext?.TraceMap;
					traceMap?.Remove(context.ThisObject);
				}
				return null;
			}

			var method = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, ShouldCaptureStackTraces, false);
			method.UpdateTracked(tracking);
					   
			var evt = new AssessEvent(method, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, Rule)
			{
				TagRanges = tagRanges
			};
			evt.AddOperationProperty(Rule.Operation);	

			// The event is appended to the existing trace in place, so null is returned even on
			// success. If the builder has no trace, the event is discarded.
			var currentTrace = tracking.GetTraceForThis();
			currentTrace?.AddEvent(evt);

			return null;
		}

	}
}
