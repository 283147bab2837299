/*
 * Builds a trace for a propagation whose target should stay tracked only while it carries tags.
 * When the trace builder gives no trace, the target is removed from the current thread's trace map
 * and null is returned; otherwise the target and trace form the update plan.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
	public class RemoveUntaggedTargetTraceCreator : SingleTargetTraceCreator
	{
		private readonly IThreadDataContainer _threadDataContainer;
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(RemoveUntaggedTargetTraceCreator));

		public RemoveUntaggedTargetTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, IThreadDataContainer threadDataContainer) : base(rule, tagCommand, traceBuilder)
		{
			_threadDataContainer = threadDataContainer;
		}

		public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
		{
			var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);

			if (trace == null)
			{
				// The message is built in a lambda, so the rule description and hash code are only
				// computed when trace logging is on.
				Logger.Trace(() =>
				{
					var rule = Rule.AssessEventTypeDescription;
					var targetHashcode = target?.GetHashCode();
					return $"{nameof(RemoveUntaggedTargetTraceCreator)}: {rule} - No tag ranges, removing object from trace, hashCode {targetHashcode}";
				});
				if (target != null)
				{
					// With no assess context on the thread there is no map to clean, so the
					// removal is skipped.
					var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
					if (traceMap != null)
					{
						traceMap.Remove(target);
					}
				}
				return null;
			}
			return new TraceUpdatePlan(target, trace);
		}
	}
}
