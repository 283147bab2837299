/*
 * Chooses the cancel condition for a source rule. Two specific WCF method signatures get a
 * composite of the WCF client filter and the event-limit check. Other rules with stack deny-list
 * entries get the deny-list check plus the event-limit check, and all remaining rules get the
 * event-limit check alone. One injected event-limit instance is shared by every condition
 * returned.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Logging;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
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
            // The signatures are compared as exact strings, so any difference in spacing or
            // parameter text skips this branch.
            if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])"
                || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                return new CompositeCancelCondition(new List<ISourceCancelCondition> { new IgnoreWcfClientSources(_stackTraceCache), _eventLimitCancelCondition });
            }

            // This is checked after the WCF branch, so a WCF rule's deny list is not consulted; an
            // empty deny list falls through to the event limit alone.
            if (rule.StackDenylist.Length > 0)
            {
                return new CompositeCancelCondition(new List<ISourceCancelCondition> { new StackDenylistCancelCondition(rule, _stackTraceCache), _eventLimitCancelCondition });
            }

            return _eventLimitCancelCondition;
        }
    }
}
