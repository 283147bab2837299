/*
 * Maps each source rule to the strategy that turns its intercepted value into a source event.
 * Checks run in a fixed order: first the rule's deserializer flag, then its name for ASMX SOAP,
 * then exact method signatures, and finally the declared return type, with the object strategy as
 * the fallback. Most strategies are injected; the two NameValueCollection variants are built here
 * from the shared event builder and context inserter.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;

namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    public class SourceStrategySelector
    {
        private readonly ISourceStrategy _asmxStrategy;
        private readonly ISourceStrategy _cookieStrategy;
        private readonly ISourceStrategy _deserializerStrategy;
        private readonly ISourceStrategy _enumerableStringStrategy;
        private readonly ISourceStrategy _keyValuePairStrategy;
        private readonly ISourceStrategy _nameValueCollectionStrategy;
        /// <summary>
        /// Same strategy type as the field above, constructed with the flag set to true instead of
        /// false.
        /// </summary>
        private readonly ISourceStrategy _nameValueCollectionWithoutTypeStrategy;
        private readonly ISourceStrategy _objectStrategy;
        private readonly ISourceStrategy _rawUrlStrategy;
        private readonly ISourceStrategy _stringArrayStrategy;
        private readonly ISourceStrategy _stringStrategy;
        private readonly ISourceStrategy _stringWithSourceNameStrategy;

        public SourceStrategySelector(
            SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter,
            AsmxSoapSourceStrategy asmxStrategy,
            CookieValueSourceStrategy cookieValueStrategy,
            DeserializerSourceStrategy deserializerStrategy,
            EnumerableStringSourceStrategy enumerableStringStrategy,
            KeyValuePairSourceStrategy keyValuePairStrategy,
            ObjectSourceStrategy objectStrategy,
            RawUrlSourceStrategy rawUrlStrategy,
            StringArraySourceStrategy stringArrayStrategy,
            StringSourceStrategy stringStrategy,
            StringWithSourceNameStrategy stringWithSourceNameStrategy)
        {
            _asmxStrategy = asmxStrategy;
            _cookieStrategy = cookieValueStrategy;
            _deserializerStrategy = deserializerStrategy;
            _enumerableStringStrategy = enumerableStringStrategy;
            _keyValuePairStrategy = keyValuePairStrategy;
            _objectStrategy = objectStrategy;
            _rawUrlStrategy = rawUrlStrategy;
            _stringArrayStrategy = stringArrayStrategy;
            _stringStrategy = stringStrategy;
            _stringWithSourceNameStrategy = stringWithSourceNameStrategy;
            _nameValueCollectionStrategy =
                new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, false);
            _nameValueCollectionWithoutTypeStrategy =
                new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, true);
        }

        public ISourceStrategy Select(SourceRule rule)
        {
            // A deserializer rule gets the deserializer strategy whatever its name or signature.
            if (rule.IsDeserializer)
                return _deserializerStrategy;

            if (rule.Name == AsmxSoapSourceStrategy.RuleId)
                return _asmxStrategy;

            // Signatures matched here bypass the return-type switch. For example, get_Params
            // returns a NameValueCollection but gets the variant built with true, and
            // CookieState.get_Value returns a string but gets the cookie strategy.
            switch (rule.MethodSignature)
            {
                case "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_Params()":
                    return _nameValueCollectionWithoutTypeStrategy;
                case "System.String System.Net.Http.Headers.CookieState.get_Value()":
                    return _cookieStrategy;
                case "System.String System.Web.HttpRequest.get_RawUrl()":
                    return _rawUrlStrategy;
                case "System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.String,System.String>> System.Net.Http.HttpRequestMessageExtensions.GetQueryNameValuePairs(System.Net.Http.HttpRequestMessage)":
                    return _keyValuePairStrategy;
            }

            switch (rule.SigInfo.ReturnType)
            {
                case "System.Collections.Generic.IEnumerable<System.String>":
                    return _enumerableStringStrategy;
                case "System.Collections.Specialized.NameValueCollection":
                    // For example, a NameValueCollection returned by a member whose class type is
                    // System.Web.HttpCookie is treated as a plain object rather than as a
                    // collection.
                    if(rule.SigInfo.ClassType == "System.Web.HttpCookie")
                    {
                        return _objectStrategy;
                    }
                    else
                    {
                        return _nameValueCollectionStrategy;
                    }
                case "System.String[]":
                    return _stringArrayStrategy;
                case "System.String":
                    // CookieState.get_Name is the only string-returning signature routed to
                    // StringWithSourceNameStrategy; every other string return uses the plain
                    // string strategy.
                    if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Name()")
                        return _stringWithSourceNameStrategy;
                    return _stringStrategy;
                default:
                    // Any return type not listed above, including other collection types, falls
                    // back to the object strategy.
                    return _objectStrategy;
            }
        }
    }
}
