/*
 * Builds a SourceAction for a source rule by combining the strategy picked by
 * SourceStrategySelector, a cancel condition from the cancel-condition factory, and an optional
 * after-source action. Rules named "ASMX SOAP Sources" yield null, so callers must accept a null
 * action. Only the listed WCF message-reading signatures get an after-source action, which records
 * the request body. The stored request context is used only to build those WCF actions.
 */
using LanlaTra.Model.Http;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source;
using LanlaTra.Product.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.DataFlow.Source.Post;

namespace LanlaTraNetFramework.Assess.DataFlow.Source
{
    /// <summary>
    /// Creates a <see cref="SourceAction"/> from a <see cref="SourceRule"/> assigning
    /// the cancel condition and source strategy.
    /// </summary>
    public class SourceActionFactory
    {
        private readonly IRequestContext _requestContext;
        private readonly ISourceCancelConditionFactory _cancelConditionFactory;
        private readonly SourceStrategySelector _strategySelector;

        public SourceActionFactory(IRequestContext requestContext, SourceStrategySelector strategySelector, ISourceCancelConditionFactory cancelConditionFactory)
        {
            _requestContext = requestContext;
            _strategySelector = strategySelector;
            _cancelConditionFactory = cancelConditionFactory;
        }

        public SourceAction Create(SourceRule rule)
        {
            
            // Exact, case-sensitive name match. Returning here skips strategy selection and
            // cancel-condition creation entirely for this rule.
            if(rule.Name == "ASMX SOAP Sources")
            {
                return null;
            }

            ISourceStrategy sourceStrategy = _strategySelector.Select(rule);
            ISourceCancelCondition cancelCondition = _cancelConditionFactory.Create(rule);
            IAfterSourceAction afterSourceAction = CreateAfterSourceAction(rule);
            // afterSourceAction is null for every signature not matched in
            // CreateAfterSourceAction.
            return new SourceAction(rule, cancelCondition, sourceStrategy, afterSourceAction);
        }

        private IAfterSourceAction CreateAfterSourceAction(SourceRule rule)
        {
            // In these three methods the Message is the instrumented instance itself, hence
            // MessageTypeLocation.This.
            if (rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.Message.GetReaderAtBodyContents()"
                || rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.BufferedMessage.OnGetReaderAtBodyContents()"
                || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                return new WcfSetRequestBody(MessageTypeLocation.This, _requestContext);
            }
            else if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])"
                || rule.MethodSignature == "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])")
            {
                // DeserializeRequest receives the Message as its first argument, so the body is
                // read from parameter 0.
                return new WcfSetRequestBody(MessageTypeLocation.P0, _requestContext);
            }
            else
            {
                return null;
            }

        }
    }
}
