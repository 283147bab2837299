/*
 * Turns a source policy rule into a SourceAction. The action bundles the strategy that records
 * tainted data, a cancel condition, and an optional step run after the source.
 * SourceActionFactory.Create makes no action at all for the rule named "ASMX SOAP Sources". For
 * other rules it gets the strategy from SourceStrategySelector, the cancel condition from its
 * factory, and a WCF request-body step for certain WCF message-reading signatures.
 * SourceStrategySelector picks among injected strategies in a fixed order: deserializer rules
 * first, then exact method signatures, then the return type in the rule's signature info, with the
 * object strategy as the fallback.
 */
using DalteNo.Policy;
using LanlaTra;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source;
using LanlaTra.Product.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.DataFlow.Source.Post;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Source
{
    public class SourceActionFactory
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly ISourceCancelConditionFactory _cancelConditionFactory;
        private readonly SourceStrategySelector _strategySelector;

        public SourceActionFactory
        (
            IThreadDataContainer threadDataContainer,
            SourceStrategySelector strategySelector,
            ISourceCancelConditionFactory cancelConditionFactory
        )
        {
            _threadDataContainer = threadDataContainer;
            _strategySelector = strategySelector;
            _cancelConditionFactory = cancelConditionFactory;
        }

        /// <summary>
        /// Callers get null for the ASMX SOAP rule and must handle having no action for it.
        /// </summary>
        public SourceAction Create(SourceRule rule)
        {
            var isAsmxSoap = rule.Name == "ASMX SOAP Sources";

            if (isAsmxSoap)
            {
                return null;
            }

            var strategy = _strategySelector.Select(rule);
            var cancelCondition = _cancelConditionFactory.Create(rule);
            // Null for every signature not listed in CreateAfterSourceAction, so most actions have
            // no post-source step.
            var postSourceAction = CreateAfterSourceAction(rule);

            return new SourceAction(rule, cancelCondition, strategy, postSourceAction);
        }

        private IAfterSourceAction CreateAfterSourceAction(SourceRule rule)
        {
            // These three WCF members are instance calls on the message, so the body step reads
            // the message from the target object.
            if (rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.Message.GetReaderAtBodyContents()"
             || rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.BufferedMessage.OnGetReaderAtBodyContents()"
             || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                // MessageTypeLocation.This points WcfSetRequestBody at the instance the rule fired
                // on. The thread data container lets the step keep data for the current thread.
                return new WcfSetRequestBody(MessageTypeLocation.This, _threadDataContainer);
            }

            // Both DeserializeRequest overloads take the Message as their first argument, hence P0
            // below.
            if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])"
             || rule.MethodSignature == "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])")
            {
                return new WcfSetRequestBody(MessageTypeLocation.P0, _threadDataContainer);
            }

            return null;
        }
    }

    /// <summary>
    /// Maps a rule to one of the injected strategy instances, so the same strategy object serves
    /// every rule that selects it.
    /// </summary>
    public class SourceStrategySelector
    {
        private readonly ISourceStrategy _cookieValueStrategy;
        private readonly ISourceStrategy _deserializerStrategy;
        private readonly ISourceStrategy _enumerableStringStrategy;
        private readonly ISourceStrategy _keyValuePairStrategy;
        private readonly ISourceStrategy _nvcStrategy;
        private readonly ISourceStrategy _paramsNvcStrategy;
        private readonly ISourceStrategy _objectStrategy;
        private readonly ISourceStrategy _rawUrlStrategy;
        private readonly ISourceStrategy _requestPathStrategy;
        private readonly ISourceStrategy _stringArrayStrategy;
        private readonly ISourceStrategy _stringStrategy;
        private readonly ISourceStrategy _stringWithSourceNameStrategy;
        private readonly ISourceStrategy _uriSourceStrategy;


        public SourceStrategySelector
        (
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter,
            CookieValueSourceStrategy cookieValueStrategy,
            WrappedDeserializerSourceStrategy deserializerStrategy,
            EnumerableStringSourceStrategy enumerableStringStrategy,
            KeyValuePairSourceStrategy keyValuePairStrategy,
            ObjectSourceStrategy objectStrategy,
            RawUrlSourceStrategy rawUrlStrategy,
            RequestPathStrategy requestPathStrategy,
            StringArraySourceStrategy stringArrayStrategy,
            StringSourceStrategy stringStrategy,
            StringWithSourceNameStrategy stringWithSourceNameStrategy,
            UriSourceStrategy uriSourceStrategy
        )
        {
            _cookieValueStrategy = cookieValueStrategy;
            _deserializerStrategy = deserializerStrategy;
            _enumerableStringStrategy = enumerableStringStrategy;
            _keyValuePairStrategy = keyValuePairStrategy;
            _objectStrategy = objectStrategy;
            _rawUrlStrategy = rawUrlStrategy;
            _requestPathStrategy = requestPathStrategy;
            _stringArrayStrategy = stringArrayStrategy;
            _stringStrategy = stringStrategy;
            _stringWithSourceNameStrategy = stringWithSourceNameStrategy;
            _uriSourceStrategy = uriSourceStrategy;
            // The two NameValueCollection strategies are created here rather than injected. They
            // differ only in the boolean, which is true for the Params collection.
            _nvcStrategy = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, false);
            _paramsNvcStrategy = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, true);
        }

        /// <summary>
        /// The order of checks matters. For example get_Path returns System.String, but the switch
        /// catches it first, so it gets the request-path strategy and not the plain string
        /// strategy.
        /// </summary>
        public ISourceStrategy Select(SourceRule rule)
        {
            // Deserializer rules take this strategy whatever their signature or return type.
            if (rule.IsDeserializer)
            {
                return _deserializerStrategy;
            }

            // Exact signature matches for request path, Params, cookie value, raw URL and query
            // pairs. The default case falls through to the return-type checks.
            switch (rule.MethodSignature)
            {
                case "System.String System.Web.HttpRequest.get_AppRelativeCurrentExecutionFilePath()":
                case "System.String System.Web.HttpRequest.get_Path()":
                case "System.String System.Web.UnvalidatedRequestValues.get_Path()":

                    return _requestPathStrategy;

                case "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_Params()":

                    return _paramsNvcStrategy;

                case "System.String System.Net.Http.Headers.CookieState.get_Value()":

                    return _cookieValueStrategy;

                case "System.String System.Web.HttpRequest.get_RawUrl()":
                case "System.String System.Web.UnvalidatedRequestValues.get_RawUrl()":

                    return _rawUrlStrategy;

                case "System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.String,System.String>> System.Net.Http.HttpRequestMessageExtensions.GetQueryNameValuePairs(System.Net.Http.HttpRequestMessage)":

                    return _keyValuePairStrategy;

                default:

                    break;
            }

            MethodSignatureInfo sigInfo;
            
            // A rule without SigInfo gets a null return type, matches none of the checks below,
            // and ends with the object strategy.
            string returnTypeName = (sigInfo = rule.SigInfo) == null ? null : sigInfo.ReturnType;
    
            if (returnTypeName == "System.String")
            {
                // A cookie's name is recorded with the source-name strategy, while its value was
                // already routed to the cookie value strategy above.
                if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Name()")
                {
                    return _stringWithSourceNameStrategy;
                }

                return _stringStrategy;
            }

            if (returnTypeName == "System.String[]")
            {
                return _stringArrayStrategy;
            }

            if (returnTypeName == "System.Collections.Generic.IEnumerable<System.String>")
            {
                return _enumerableStringStrategy;
            }

            // SigInfo is non-null here, since returnTypeName came from it. An HttpCookie member
            // returning a NameValueCollection goes to the object strategy instead of the
            // collection one.
            if (returnTypeName == "System.Collections.Specialized.NameValueCollection")
            {
                const string webHttpCookie = "System.Web.HttpCookie";
                if (rule.SigInfo.ClassType == webHttpCookie)
                {
                    return _objectStrategy;
                }

                return _nvcStrategy;
            }

            if (returnTypeName == "System.Uri")
            {
                return _uriSourceStrategy;
            }

            // Fallback for any other return type, and for rules whose signature info is missing.
            return _objectStrategy;
        }
    }
}
