/*
 * Maps a source rule to one of the strategy instances held here, so every rule that selects a
 * strategy shares the same instance. Selection has three tiers in order: the deserializer flag,
 * then exact method-signature matches, then the rule's declared return type, with the object
 * strategy as the fallback. The event builder and context inserter are used only to construct the
 * two NameValueCollection strategies. Those two are built here rather than injected and differ
 * only in their boolean argument.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;

namespace LanlaTraNetFramework.Assess.DataFlow.Source
{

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

        public SourceStrategySelector(SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter,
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
            UriSourceStrategy uriSourceStrategy)
        {
            _cookieValueStrategy = cookieValueStrategy;
            _deserializerStrategy = deserializerStrategy;
            _enumerableStringStrategy = enumerableStringStrategy;
            _stringStrategy = stringStrategy;
            _stringWithSourceNameStrategy = stringWithSourceNameStrategy;
            _objectStrategy = objectStrategy;
            _requestPathStrategy = requestPathStrategy;
            _keyValuePairStrategy = keyValuePairStrategy;
            // Built with false. This instance serves NameValueCollection return types in general,
            // except HttpCookie's.
            _nvcStrategy = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, false);
            _stringArrayStrategy = stringArrayStrategy;
            _uriSourceStrategy = uriSourceStrategy;
            _rawUrlStrategy = rawUrlStrategy;
            // Built with true. Only the HttpRequest.Params getter selects this instance.
            _paramsNvcStrategy = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, true);
        }

        /// <summary>
        /// Precedence matters. A rule with IsDeserializer set gets the deserializer strategy even
        /// if its signature also appears in the switch below.
        /// </summary>
        public ISourceStrategy Select(SourceRule rule)
        {
            // Deserialized instance methods
            if (rule.IsDeserializer)
            {
                return _deserializerStrategy;
            }

            // Signatures are checked before return types. Each of these getters returns a type
            // that the next switch would otherwise route to a different strategy, such as the
            // plain string strategy for get_Path.
            switch (rule.MethodSignature)
            {

                // RequestPathStrategy taints only the last path segment. For "/Form.aspx/Welcome",
                // the last '/' is at index 10, so the taint starts at 11. A path ending in an
                // extension, or with no divider past index 0, gets no event.
                case "System.String System.Web.HttpRequest.get_AppRelativeCurrentExecutionFilePath()":
                case "System.String System.Web.HttpRequest.get_Path()":
                case "System.String System.Web.UnvalidatedRequestValues.get_Path()":
                    return _requestPathStrategy;
                case "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_Params()":
                    return _paramsNvcStrategy;
                // A cookie's value gets its own strategy. Its name is handled separately in the
                // System.String case below.
                case "System.String System.Net.Http.Headers.CookieState.get_Value()":
                    return _cookieValueStrategy;
                case "System.String System.Web.HttpRequest.get_RawUrl()":
                case "System.String System.Web.UnvalidatedRequestValues.get_RawUrl()":
                    return _rawUrlStrategy;
                // The signature text must match exactly, including the generic type arguments and
                // the commas with no spaces.
                case "System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.String,System.String>> System.Net.Http.HttpRequestMessageExtensions.GetQueryNameValuePairs(System.Net.Http.HttpRequestMessage)":
                    return _keyValuePairStrategy;
            }

            // Return type on methods
            switch (rule.SigInfo.ReturnType)
            {
                case "System.String":
                    // Only CookieState's name getter uses the strategy that carries a source name.
                    // Every other string-returning rule falls through to the plain string
                    // strategy.
                    if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Name()")
                    {
                        return _stringWithSourceNameStrategy;
                    }
                    else
                    {
                        return _stringStrategy;
                    }

                case "System.String[]":
                    return _stringArrayStrategy;

                case "System.Collections.Generic.IEnumerable<System.String>":
                    return _enumerableStringStrategy;

                case "System.Collections.Specialized.NameValueCollection":
                    // HttpCookie returns a NameValueCollection too, but it is routed to the object
                    // strategy rather than the collection strategy.
                    if (rule.SigInfo.ClassType == "System.Web.HttpCookie")
                    {
                        return _objectStrategy;
                    }else
                    {
                        return _nvcStrategy;
                    }

                case "System.Uri":
                    return _uriSourceStrategy;

                // Any return type not listed above, including void, gets the object strategy.
                default:
                    return _objectStrategy;
            }
        }
    }
}
