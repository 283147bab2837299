/*
 * Builds a SourceAction for a source rule by pairing the strategy chosen by SourceStrategySelector
 * with an optional cancel condition and an optional after-source action. Both optional parts are
 * picked by exact comparison of the rule's method signature. The cancel condition is chosen in
 * order: two WCF signatures first, then the rule's stack blacklist, otherwise none. The after
 * action is a WcfSetRequestBody that reads the message either from the intercepted instance or
 * from its first argument, depending on the signature.
 */
using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source;
using LanlaTra.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    /// <summary>
    /// Looks up relevant types and chooses appropriate strategies for source rules.
    /// </summary>
    public class SourceActionFactory
    {
        /// <summary>
        /// assessContext is handed to every SourceAction; stackTraceCache is shared by whichever
        /// cancel condition is created.
        /// </summary>
        private readonly IAssessContext assessContext;
        private readonly IRequestContext requestContext;
        private readonly IStackTraceCache stackTraceCache;

        private readonly SourceStrategySelector strategySelector;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="assessContext"></param>
        /// <param name="requestContext"></param>
        /// <param name="stackTraceCache"></param>
        /// <param name="strategySelector"></param>
        public SourceActionFactory(
            IAssessContext assessContext,
            IRequestContext requestContext,
            IStackTraceCache stackTraceCache,
            SourceStrategySelector strategySelector)
        {
            this.assessContext = assessContext;
            this.requestContext = requestContext;
            this.stackTraceCache = stackTraceCache;

            this.strategySelector = strategySelector;
        }

        /// <summary>
        /// Creates the source action for the given rule.
        /// </summary>
        public SourceAction Create(SourceRule rule)
        {
            // The strategy depends only on the rule; see SourceStrategySelector for the order in
            // which rules are matched.
            ISourceStrategy selectedStrategy = this.strategySelector.Select(rule);

            ISourceCancelCondition cancelCondition = TryGetSourceCancelCondition(rule);
            IAfterSourceAction afterSourceAction = TryGetAfterSourceAction(rule);

            // A null cancel condition or after-source action means that part is absent for this
            // rule.
            return new SourceAction(rule, this.assessContext, cancelCondition, selectedStrategy, afterSourceAction);
        }

        private ISourceCancelCondition TryGetSourceCancelCondition(SourceRule rule)
        {
            // Exact string comparison: a signature differing in spacing or parameter spelling does
            // not match and falls through to the blacklist check.
            bool isWcfDeserializer =
                rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" ||
                rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()";

            if (isWcfDeserializer)
            {
                // These two signatures return here before the stack blacklist is consulted, so a
                // blacklist on such a rule is not applied.
                return new IgnoreWcfClientSources(this.stackTraceCache);
            }

            // StackBlacklist is read without a null check; an empty array means no cancel
            // condition.
            if (rule.StackBlacklist.Length > 0)
            {
                return new StackBlacklistCancelCondition(rule, this.stackTraceCache);
            }

            return null;
        }

        private IAfterSourceAction TryGetAfterSourceAction(SourceRule rule)
        {
            // Message.ToString() is also in the cancel list above, so a rule with that signature
            // gets both IgnoreWcfClientSources and a WcfSetRequestBody.
            bool isWcfDeserializer =
                // reader extraction
                rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.Message.GetReaderAtBodyContents()" ||
                rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.BufferedMessage.OnGetReaderAtBodyContents()" ||
                rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()";

            bool isWcfSoapLogDeserializer =
                // deserializer with Message param 
                rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" ||
                rule.MethodSignature == "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])";

            if (isWcfDeserializer)
            {
                // These are instance methods of Message or BufferedMessage, so the message is the
                // intercepted object itself.
                return new WcfSetRequestBody(MessageTypeLocation.This, this.requestContext);
            }

            if (isWcfSoapLogDeserializer)
            {
                // DeserializeRequest takes the Message as its first parameter, hence P0.
                return new WcfSetRequestBody(MessageTypeLocation.P0, this.requestContext);
            }

            return null;
        }
    }
}
