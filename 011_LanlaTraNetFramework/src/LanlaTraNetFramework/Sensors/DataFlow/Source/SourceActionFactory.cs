/*
 * Assembles a SourceAction for a source rule from three parts: an optional cancel condition, the
 * source strategy chosen by SourceStrategySelector, and an optional after-action. Both optional
 * parts are picked by comparing the rule's method signature with fixed WCF signatures. Either part
 * is null when no case applies.
 */
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source;
using LanlaTra.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    public class SourceActionFactory
    {
        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly SourceStrategySelector _strategySelector;

        public SourceActionFactory(IAssessContext assessContext, IRequestContext requestContext,
            IStackTraceCache stackTraceCache, SourceStrategySelector strategySelector)
        {
            _assessContext = assessContext;
            _requestContext = requestContext;
            _stackTraceCache = stackTraceCache;
            _strategySelector = strategySelector;
        }

        /// <summary>
        /// Each call builds a new SourceAction; the factory itself keeps only the shared contexts,
        /// stack trace cache and selector.
        /// </summary>
        public SourceAction Create(SourceRule rule)
        {
            ISourceCancelCondition cancelCondition = CreateCondition(rule);
            var factory = _strategySelector.Select(rule);
            IAfterSourceAction afterAction = CreateAfterAction(rule);
            SourceAction action = new SourceAction(rule, _assessContext,
                cancelCondition,
                factory,
                afterAction);
            return action;
        }

        /// <summary>
        /// The WCF checks run before the blacklist, so a matching rule gets IgnoreWcfClientSources
        /// even if it also lists blacklisted stacks. Only OperationFormatter.DeserializeRequest is
        /// matched here, so PrimitiveOperationFormatter.DeserializeRequest falls through to the
        /// blacklist test.
        /// </summary>
        private ISourceCancelCondition CreateCondition(SourceRule rule)
        {
            if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])"
            || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
                return new IgnoreWcfClientSources(_stackTraceCache);
            
            if (rule.StackBlacklist.Length > 0)
                return new StackBlacklistCancelCondition(rule, _stackTraceCache);
            // Null means the action has no cancel condition.
            return null;
        }

        /// <summary>
        /// The first group hooks methods whose instance is the Message, so the body is taken from
        /// This. DeserializeRequest receives the Message as its first argument, hence P0.
        /// Message.ToString appears both here and in CreateCondition, so that rule gets the WCF
        /// client filter and the request-body action.
        /// </summary>
        private IAfterSourceAction CreateAfterAction(SourceRule rule)
        {
            // special handling of WCF server sources (in-messages)
            // - these don't get categorized because HTTP filter is not aware of ServiceContract
            // Wire up request body only (not a complete WcfServernMessage)
            if (rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.Message.GetReaderAtBodyContents()" ||
                rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.BufferedMessage.OnGetReaderAtBodyContents()" ||
                rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                // Execute a custom action to set Message object on DataFlowContext
                return new WcfSetRequestBody(MessageTypeLocation.This, _requestContext);
            }
            else if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" // Known WCF server source
                || rule.MethodSignature == "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])") // Known WCF server source
            {
                // Execute a custom action to set Message object on DataFlowContext
                return new WcfSetRequestBody(MessageTypeLocation.P0, _requestContext);
            }

            // Any other signature gets no after-action.
            return null;
        }
    }
}
