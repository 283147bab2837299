/*
 * Propagates taint through a StringBuilder replace call. The tag command computes the tags left
 * after the replacement, and then either a new trace for the target is planned or the builder's
 * existing trace is dropped.
 */
using System.Diagnostics.CodeAnalysis;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{							
	public class StringBuilderReplaceTraceCreator: BaseTraceCreator
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("StringBuilderReplaceTraceCreator");

		private readonly ITagCommand _tagCommand;
		private readonly IEventIdProvider _eventIdProvider;

		public StringBuilderReplaceTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, IConfiguration config, ISnapshotCreator snapshotCreator): base(rule, threadDataContainer, config, snapshotCreator)
		{
			_tagCommand = tagCommand;
			_eventIdProvider = eventIdProvider;
		}

		public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
		{
			// A null or tagless result means the replace removed all taint. A tracked, non-null
			// builder is then removed from the thread's trace map, so later reads no longer see it
			// as tainted, and no plan is returned.
			var tagRanges = _tagCommand.Execute(ref context, tracking);
			if (tagRanges?.HasTags() != true)
			{
				if (tracking.IsThisTracked() && context.ThisObject != null)
				{
					var threadData = ThreadDataContainer.ThreadData;
					var traceMap = threadData.AssessContext?.TraceMap;
					if (traceMap != null)
					{
						Logger.Trace(() => "StringBuilderReplace replace removed taint - removing object from trace");
						traceMap.Remove(context.ThisObject);
					}
				}
				return null;
			}

			var method = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, ShouldCaptureStackTraces, false);
			// Marks tracked objects in the snapshot from the tracking context before the event is
			// built.
			method.UpdateTracked(tracking);

			var evt = AssessEventFactory.CreateForPropagator(Rule, method, tagRanges, tracking.PreviousTraces, _eventIdProvider);
			var trace = new AssessTrace(tracking.PreviousTraces, evt);
			// The new trace links to the previous traces and is planned for the target object.
			return new TraceUpdatePlan(target, trace);
		}
	}
}
