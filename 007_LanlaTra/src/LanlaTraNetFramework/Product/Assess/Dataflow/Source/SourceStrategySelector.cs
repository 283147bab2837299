/*
 * Maps each source rule to the shared ISourceStrategy instance that taints the value the rule's
 * method returns. Select tries its tests in a fixed order: the deserializer flag first, then a
 * list of exact method signatures, then the declared return type, and finally the object strategy
 * as a fallback. Most strategies are injected ready-made. The two NameValueCollection strategies
 * are built here from the same event builder and context inserter and differ only in a boolean
 * flag. The flagged one is returned only for HttpRequest.Params.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Policy.Dataflow;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using LanlaTra.Product.Assess.Dataflow.Source.Creation;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Source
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

        public SourceStrategySelector(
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
            UriSourceStrategy uriSourceStrategy)
        {
            _cookieValueStrategy = cookieValueStrategy;
            _deserializerStrategy = deserializerStrategy;
            _enumerableStringStrategy = enumerableStringStrategy;
            _keyValuePairStrategy = keyValuePairStrategy;
            // The false and true instances share everything except the last argument; the true one
            // is reached only through the get_Params case in Select.
            _nvcStrategy = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, false);
            _paramsNvcStrategy = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, true);
            _stringStrategy = stringStrategy;
            _objectStrategy = objectStrategy;
            _rawUrlStrategy = rawUrlStrategy;
            _requestPathStrategy = requestPathStrategy;
            _stringArrayStrategy = stringArrayStrategy;
            _stringWithSourceNameStrategy = stringWithSourceNameStrategy;
            _uriSourceStrategy = uriSourceStrategy;
        }

        /// <summary>
        /// The order of the tests matters. For example, HttpRequest.get_Path returns System.String,
        /// but the signature switch runs first, so it gets the request-path strategy instead of the
        /// string-with-source-name strategy. A rule flagged as a deserializer gets the deserializer
        /// strategy whatever its signature.
        /// </summary>
        public ISourceStrategy Select(SourceRule rule)
        {
            if (rule.IsDeserializer)
            {
                return _deserializerStrategy;
            }

            // The cases are compared against the full signature text, so the return type,
            // namespaces and parameter list must match the rule's text exactly.
            switch (rule.MethodSignature)
            {
                // Tainted Path methods
                case "System.String System.Web.HttpRequest.get_Path()":
                case "System.String System.Web.HttpRequest.get_AppRelativeCurrentExecutionFilePath()":
                case "System.String System.Web.UnvalidatedRequestValues.get_Path()":
                    return _requestPathStrategy;
                case
                    "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_Params()":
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

            // When SigInfo is null, rt is null, no case matches and the object strategy is
            // returned.
            var rt = rule.SigInfo?.ReturnType;
            switch (rt)
            {
                case "System.String":
                    // CookieState.get_Name returns a string but uses the plain string strategy.
                    // CookieState.get_Value was already sent to the cookie-value strategy by the
                    // signature switch.
                    if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Name()")
                    {
                        return _stringStrategy;
                    }

                    return _stringWithSourceNameStrategy;
                case "System.String[]":
                    return _stringArrayStrategy;
                case "System.Collections.Generic.IEnumerable<System.String>":
                    return _enumerableStringStrategy;
                // Any NameValueCollection getter except those declared on System.Web.HttpCookie
                // uses the non-Params collection strategy.
                case "System.Collections.Specialized.NameValueCollection":
                    // HttpCookie.CookieCollectionWrapper has type NameValueCollection and hangs if we call Enumerate on it.
                    // We test by comparing class name instead of Type because isinst might break while it is instrumented.
                    if (rule.SigInfo.ClassType == "System.Web.HttpCookie")
                    {
                        // This break leaves the switch, so HttpCookie collections fall through to
                        // the object strategy below.
                        break;
                    }
                    return _nvcStrategy;
                case "System.Uri":
                    return _uriSourceStrategy;
            }

            // Reached for any other return type, a null SigInfo, or an HttpCookie
            // NameValueCollection.
            return _objectStrategy;
        }
    }
}
