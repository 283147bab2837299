/*
 * Builds the SourceAction for a source rule by combining three parts: a strategy chosen by
 * SourceStrategySelector, a cancel condition from the cancel-condition factory, and an
 * after-source step that fills in the request body, which exists only for a few WCF message
 * methods. The rule named "ASMX SOAP Sources" gets no action at all, so callers of Create must
 * handle a null result.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra;
using LanlaTra.Instrumentation.Policy.Dataflow;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using LanlaTra.Product.Assess.Dataflow.Source;
using LanlaTra.Product.Assess.Dataflow.Source.Cancellation;
using LanlaTra.Product.Assess.Dataflow.Source.Post;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Source
{
    public class SourceActionFactory
    {
        private readonly IThreadDataContainer _threadDataContainer;

        private readonly ISourceCancelConditionFactory _cancelConditionFactory;

        private readonly SourceStrategySelector _strategySelector;

        public SourceActionFactory(
            IThreadDataContainer threadDataContainer,
            SourceStrategySelector strategySelector,
            ISourceCancelConditionFactory cancelConditionFactory)
        {
            _threadDataContainer = threadDataContainer;
            _strategySelector = strategySelector;
            _cancelConditionFactory = cancelConditionFactory;
        }

        /// <summary>
        /// Every rule except the one named "ASMX SOAP Sources" gets a new SourceAction built from
        /// its own strategy, cancel condition and after-source step; that one rule yields null.
        /// </summary>
        public SourceAction Create(SourceRule rule)
        {
            if (rule.Name != "ASMX SOAP Sources")
            {
                var strategy = _strategySelector.Select(rule);
                var cancelCondition = _cancelConditionFactory.Create(rule);
                var afterSource = this.CreateAfterSourceAction(rule);
                return new SourceAction(rule, cancelCondition, strategy, afterSource);
            }

            return null;
        }

        /// <summary>
        /// Matches the rule's method signature by exact string comparison. Only the five signatures
        /// below get a WcfSetRequestBody; any other rule gets null and so has no after-source step.
        /// </summary>
        private IAfterSourceAction CreateAfterSourceAction(SourceRule rule)
        {
            // These three are instance methods called on the Message itself, so the message is
            // read from the called object.
            if (rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.Message.GetReaderAtBodyContents()" ||
                rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.BufferedMessage.OnGetReaderAtBodyContents()" ||
                rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                return new WcfSetRequestBody(MessageTypeLocation.This, _threadDataContainer);
            }
            else if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" ||
                     rule.MethodSignature == "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])")
            {
                // DeserializeRequest receives the Message as its first argument, so the message is
                // read from parameter 0 instead.
                return new WcfSetRequestBody(MessageTypeLocation.P0, _threadDataContainer);
            }

            return null;
        }
    }
}
