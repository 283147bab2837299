/*
 * Picks the cancel condition that decides whether a source rule may create a source event. Every
 * result includes the shared event-limit condition. Rules with either of the two listed
 * System.ServiceModel method signatures add IgnoreWcfClientSources. Otherwise a non-empty stack
 * deny list adds StackDenylistCancelCondition. Extra conditions are combined with the event-limit
 * one through CompositeCancelCondition.
 */
using System.Collections.Generic;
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
            // This is an exact string comparison, so any difference in the signature text falls
            // through to the later checks. This check wins over the deny list: a matching rule
            // never gets a StackDenylistCancelCondition, even if it has entries.
            if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                return new CompositeCancelCondition(new List<ISourceCancelCondition> { new IgnoreWcfClientSources(_stackTraceCache), _eventLimitCancelCondition });
            }
            if (rule.StackDenylist.Length > 0)
            {
                return new CompositeCancelCondition(new List<ISourceCancelCondition> { new StackDenylistCancelCondition(rule, _stackTraceCache), _eventLimitCancelCondition });
            }

            // When no special case applies, the shared event-limit condition is returned on its
            // own, without a composite wrapper.
            return _eventLimitCancelCondition;
        }
    }
}
