/*
 * Chooses the cancel condition a source rule runs before it creates a source event. Every choice
 * includes the event-limit condition passed in, which is one instance shared by all rules. Two WCF
 * method signatures add the WCF client filter, and rules with a non-empty stack denylist add a
 * denylist check. In both cases the extra check is combined with the event limit in a composite
 * that stops at the first condition that cancels.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
{
    /// <summary>
    /// Creates <see cref="ISourceCancelCondition"/> instances for a given <see cref="SourceRule"/>.
    /// </summary>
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
            // This is an exact, case-sensitive match on the full signature. This branch wins over
            // the denylist branch, so the denylist of a WCF rule is not consulted.
            if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])"
             || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()"
                )
            {
                return new CompositeCancelCondition(new List<ISourceCancelCondition>
                {
                    new IgnoreWcfClientSources(_stackTraceCache), 
                    _eventLimitCancelCondition,
                });
            }
            else if (rule.StackDenylist.Length > 0)
            {
                // if we have a stack deny list create canceling condition that checks the stack against the denylist
                return new CompositeCancelCondition(new List<ISourceCancelCondition>
                {
                    new StackDenylistCancelCondition(rule, _stackTraceCache), 
                    _eventLimitCancelCondition,
                });
            }
            else
            {
                // With no special case, the shared event-limit condition is returned directly
                // instead of a one-item composite.
                return _eventLimitCancelCondition;
            }
        }
    }
}
