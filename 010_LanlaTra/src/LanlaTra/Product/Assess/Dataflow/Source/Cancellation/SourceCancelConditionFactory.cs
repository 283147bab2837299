/*
 * Picks the cancel condition for a source rule, pairing the shared event-limit condition with a
 * stack-based check when one applies.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
    public class SourceCancelConditionFactory : ISourceCancelConditionFactory
    {
        private readonly IStackTraceCache _stackTraceCache;
        /// <summary>
        /// This one instance is placed in every condition this factory returns, so the event limit
        /// always applies.
        /// </summary>
        private readonly SourceEventLimitCancelCondition _eventLimitCancelCondition;

        public SourceCancelConditionFactory(
            IStackTraceCache stackTraceCache,
            SourceEventLimitCancelCondition eventLimitCancelCondition)
        {
            _stackTraceCache = stackTraceCache;
            _eventLimitCancelCondition = eventLimitCancelCondition;
        }

        public ISourceCancelCondition Create(SourceRule rule)
        {
            // These two exact signatures get the stack-walk filter; the match is tested before the
            // deny list, so a deny list on such a rule is not used. In both composites the stack
            // check comes first and can cancel before the event limit is asked.
            if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" ||
                rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                var conditions = new List<ISourceCancelCondition>
                {
                    new IgnoreWcfClientSources(_stackTraceCache),
                    _eventLimitCancelCondition
                };

                return new CompositeCancelCondition(conditions);
            }

            // Only a non-empty deny list adds a stack check; an empty one leaves just the event
            // limit.
            if (rule.StackDenylist.Length > 0)
            {
                var conditions = new List<ISourceCancelCondition>
                {
                    new StackDenylistCancelCondition(rule, _stackTraceCache),
                    _eventLimitCancelCondition
                };

                return new CompositeCancelCondition(conditions);
            }

            return _eventLimitCancelCondition;
        }
    }
}
