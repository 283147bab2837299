/*
 * Picks the cancellation check for a source rule, and the event-limit condition is always
 * included. Two fixed method signatures get it combined with IgnoreWcfClientSources. Rules with a
 * non-empty stack denylist get it combined with a denylist check, and all other rules use it
 * alone.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
	public class SourceCancelConditionFactory : ISourceCancelConditionFactory
	{
		private readonly IStackTraceCache _stackTraceCache;
		private readonly SourceEventLimitCancelCondition _eventLimitCancelCondition;

		public SourceCancelConditionFactory(IStackTraceCache stackTraceCache, SourceEventLimitCancelCondition eventLimitCancelCondition)
		{
            _stackTraceCache = stackTraceCache;
			_eventLimitCancelCondition = eventLimitCancelCondition;
		}

		public ISourceCancelCondition Create(SourceRule rule)
		{
			// These are exact string comparisons, and matching rules never reach the denylist
			// branch even if they have a denylist.
			if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
			{
				return new CompositeCancelCondition(new List<ISourceCancelCondition> {
					new IgnoreWcfClientSources(_stackTraceCache),
					_eventLimitCancelCondition
				});
			}

			if (rule.StackDenylist.Length > 0)
			{
				return new CompositeCancelCondition(new List<ISourceCancelCondition> {
					new StackDenylistCancelCondition(rule, _stackTraceCache),
					_eventLimitCancelCondition
				});
			}

			return _eventLimitCancelCondition;
		}
	}
}
