/*
 * Maps a source rule to the strategy that turns the intercepted value into a source event. Select
 * checks in a fixed order: the deserializer flag, the ASMX rule name, four exact method
 * signatures, then the declared return type, and finally falls back to the object strategy. Ten
 * strategies are injected; the two NameValueCollection variants are built here from the event
 * builder and inserter and differ only in a boolean flag. The same instances are returned for
 * every matching rule, so one strategy object serves many rules.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;

namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    /// <summary>
    /// strategy selector
    /// </summary>
    public class SourceStrategySelector
    {
        private readonly ISourceStrategy asmxStrategy;
        private readonly ISourceStrategy cookieValueStrategy;
        private readonly ISourceStrategy deserializerStrategy;
        private readonly ISourceStrategy enumerableStringStrategy;
        private readonly ISourceStrategy keyValuePairStrategy;
        /// <summary>
        /// nameValueCollectionStrategyBasic is built with the flag false and serves
        /// NameValueCollection return types in general; the AssessContext variant is built with
        /// true and is returned only for HttpRequest.Params.
        /// </summary>
        private readonly ISourceStrategy nameValueCollectionStrategyBasic;
        private readonly ISourceStrategy nameValueCollectionStrategyAssessContext;
        private readonly ISourceStrategy objectStrategy;
        private readonly ISourceStrategy rawUrlStrategy;
        private readonly ISourceStrategy stringArrayStrategy;
        private readonly ISourceStrategy stringStrategy;
        private readonly ISourceStrategy stringWithSourceNameStrategy;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eventBuilder"></param>
        /// <param name="assessContextInserter"></param>
        /// <param name="asmxStrategy"></param>
        /// <param name="cookieValueStrategy"></param>
        /// <param name="deserializerStrategy"></param>
        /// <param name="enumerableStringStrategy"></param>
        /// <param name="keyValuePairStrategy"></param>
        /// <param name="objectStrategy"></param>
        /// <param name="rawUrlStrategy"></param>
        /// <param name="stringArrayStrategy"></param>
        /// <param name="stringStrategy"></param>
        /// <param name="stringWithSourceNameStrategy"></param>
        public SourceStrategySelector(
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter,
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
            this.asmxStrategy = asmxStrategy;
            this.cookieValueStrategy = cookieValueStrategy;
            this.deserializerStrategy = deserializerStrategy;
            this.enumerableStringStrategy = enumerableStringStrategy;
            this.keyValuePairStrategy = keyValuePairStrategy;
            this.objectStrategy = objectStrategy;
            this.rawUrlStrategy = rawUrlStrategy;
            this.stringArrayStrategy = stringArrayStrategy;
            this.stringStrategy = stringStrategy;
            this.stringWithSourceNameStrategy = stringWithSourceNameStrategy;

            // eventBuilder and assessContextInserter are used only for these two instances and are
            // not stored as fields.
            this.nameValueCollectionStrategyBasic = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, false);
            this.nameValueCollectionStrategyAssessContext = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, true);
        }

        /// <summary>
        /// Selects the strategy to use for the given rule.
        /// </summary>
        public ISourceStrategy Select(SourceRule rule)
        {
            // The deserializer flag is checked first, so a deserializer rule is never routed by
            // its name or signature.
            if (rule.IsDeserializer)
            {
                return this.deserializerStrategy;
            }

            // The ASMX rule is matched by rule name rather than by signature, so its signature has
            // no effect on the choice.
            if (rule.Name == AsmxSoapSourceStrategy.RuleId)
            {
                return this.asmxStrategy;
            }

            // Exact signatures take precedence over return types; for example get_RawUrl returns
            // System.String but goes to the raw URL strategy, and get_Params returns
            // NameValueCollection but gets the AssessContext variant.
            switch (rule.MethodSignature)
            {
                case "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_Params()":
                    return this.nameValueCollectionStrategyAssessContext;

                case "System.String System.Net.Http.Headers.CookieState.get_Value()":
                    return this.cookieValueStrategy;

                case "System.String System.Web.HttpRequest.get_RawUrl()":
                    return this.rawUrlStrategy;

                // Only this exact signature reaches the key/value strategy; other methods
                // returning the same enumerable type have no return-type case and fall through to
                // the object strategy.
                case "System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.String,System.String>> System.Net.Http.HttpRequestMessageExtensions.GetQueryNameValuePairs(System.Net.Http.HttpRequestMessage)":
                    return this.keyValuePairStrategy;

                default:
                    break;
            }

            // Return types are compared as strings in the format carried by SigInfo, so a
            // differently written type name falls through to the object strategy.
            switch (rule.SigInfo.ReturnType)
            {
                case "System.String":
                    // CookieState.get_Name goes to the string strategy that also records a source
                    // name; CookieState.get_Value was already caught by the signature switch
                    // above.
                    if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Name()")
                    {
                        return this.stringWithSourceNameStrategy;
                    }
                    return this.stringStrategy;

                case "System.String[]":
                    return this.stringArrayStrategy;

                case "System.Collections.Generic.IEnumerable<System.String>":
                    return this.enumerableStringStrategy;

                case "System.Collections.Specialized.NameValueCollection":
                    // A NameValueCollection returned by HttpCookie, such as HttpCookie.get_Values,
                    // breaks out of the switch and is handled by the object strategy.
                    if (rule.SigInfo.ClassType != "System.Web.HttpCookie")
                    {
                        return this.nameValueCollectionStrategyBasic;
                    }
                    break;

                default:
                    break;
            }

            // Fallback for every rule not matched above, including unknown return types and
            // HttpCookie collections.
            return this.objectStrategy;
        }
    }
}
