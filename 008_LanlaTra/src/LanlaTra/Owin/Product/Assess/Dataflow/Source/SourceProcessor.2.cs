/*
 * Registers parts of an incoming OWIN request as data-flow sources. `AddSources` handles query
 * values, cookies, headers, path parts and then the body, in that order. Each step creates its own
 * `DataFlowContext` and reuses it for every value it handles: `ParamArray` is replaced for each
 * key, and `ReturnObject` for each value. Every string or stream goes through `AddStringSource` or
 * `AddStreamSource`. These ask `SourceEventBuilder` for an event and, when one is returned, hand
 * the value and the event to `IAssessContextInserter`. Nothing is registered for a value whose
 * event comes back null.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;

using NLog;

namespace LanlaTra.Owin.Product.Assess.DataFlow.Source
{
    public class SourceProcessor : ISourceProcessor
    {
        /// <summary>
        /// Used only to warn about an unexpected first character of a redirect-prefixed value.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("SourceProcessor");
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public SourceProcessor(SourceEventBuilder eventBuilder,
                               IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <summary>
        /// Each step builds a fresh context, so no state passes from one request part to the next.
        /// </summary>
        public void AddSources(Microsoft.Owin.IOwinRequest httpRequest)
        {
            ProcessQueryCollection(httpRequest);
            ProcessCookies(httpRequest);
            ProcessHeaders(httpRequest);
            ProcessPath(httpRequest);
            ProcessBody(httpRequest);
            return;
        }

        ///<summary>
        /// HttpRequest.Path and HttpRequest.PathBase
        ///</summary>
        private void ProcessPath(Microsoft.Owin.IOwinRequest httpRequest)
        {
            // `ParamArray` is never set in this method, so all three values share the context
            // exactly as it was constructed.
            var context = new DataFlowContext(null, httpRequest);

            //  Process PATH
            {
                var path = httpRequest.Path.Value;
                var rule = SourceRules.PathRule;
                string inputOriginSourceName = null;
                // When set to true, `AddStringSource` tags the start of the value with
                // `PrefixedSafeRedirect`.
                bool prefixSafeRedirect = true;

                AddStringSource(path, rule, ref context, inputOriginSourceName, prefixSafeRedirect);
            }

            //  Process PATH BASE
            AddStringSource(httpRequest.PathBase.Value, SourceRules.PathBaseRule, ref context, null, true);

            //  Process QUERY STRING
            AddStringSource(httpRequest.QueryString.Value, SourceRules.QueryStringRule, ref context);

            return;
        }

        private void ProcessQueryCollection(Microsoft.Owin.IOwinRequest httpRequest)
        {
            var context = new DataFlowContext(null, httpRequest);

            // QUERY VALUES
            if (httpRequest.Query == null)
            {
                return;
            }

            foreach (var kvPair in httpRequest.Query)
            {
                var key = kvPair.Key;
                var values = kvPair.Value;

                // The key and all of its values are registered with this same one-element
                // parameter array.
                context.ParamArray = new object[] { key };

                // The key is passed as the origin name for both the key source and each value
                // source.
                AddStringSource(key, SourceRules.QueryStringKeyRule, ref context, key);

                // Each value of a repeated parameter is a separate source. For example, `?a=1&a=2`
                // registers "a" once, then "1" and "2".
                for (var i = 0; i < values.Length; i++)
                {
                    var value = values[i];
                    AddStringSource(value, SourceRules.QueryStringValueRule, ref context, key);
                }
            }

            return;
        }

        ///<summary>
        /// HttpRequest.Headers
        ///</summary>
        private void ProcessHeaders(Microsoft.Owin.IOwinRequest httpRequest)
        {
            var context = new DataFlowContext(null, httpRequest);

            // HEADERS
            if (httpRequest.Headers == null)
            {
                return;
            }

            foreach (var kvPair in httpRequest.Headers)
            {
                var key = kvPair.Key;
                var values = kvPair.Value;

                // Header names that are blank or whitespace, and "Host" in any case, register
                // nothing.
                if (!string.IsNullOrWhiteSpace(key) && !string.Equals("host", key, StringComparison.OrdinalIgnoreCase))
                {
                    context.ParamArray = new object[] { key };

                    AddStringSource(key, SourceRules.HeaderKeyRule, ref context, key);

                    // The match ignores case, so a "referer" header also uses the Referer-specific
                    // rules.
                    var headerValueRule = string.Equals(key, "Referer", StringComparison.OrdinalIgnoreCase) ?
                        SourceRules.RefererHeaderValueRule :
                        SourceRules.HeaderValueRule;

                    for (var i = 0; i < values.Length; i++)
                    {
                        var value = values[i];
                        AddStringSource(value, headerValueRule, ref context, key);
                    }

                    // Sometimes a CSV may not arrive as multiple headers, we will add in this scenario
                    if (values.Length > 1)
                    {
                        var rule = string.Equals(key, "Referer", StringComparison.OrdinalIgnoreCase) ?
                            SourceRules.ReferrerHeaderCommaSeparatedValueRule :
                            SourceRules.HeaderCommaSeparatedValueRule;
                        // The indexer is read only in this branch. A header with one value is
                        // registered only once.
                        var combinedValue = httpRequest.Headers[key];
                        AddStringSource(combinedValue, rule, ref context, key);
                    }
                }
            }

            return;
        }

        private void ProcessCookies(Microsoft.Owin.IOwinRequest httpRequest)
        {
            var context = new DataFlowContext(null, httpRequest);

            // COOKIES
            if (httpRequest.Cookies == null)
            {
                return;
            }

            foreach (var kvPair in httpRequest.Cookies)
            {
                var key = kvPair.Key;
                var value = kvPair.Value;

                // Cookies with blank names are skipped entirely, including their values.
                if (!string.IsNullOrWhiteSpace(key))
                {
                    context.ParamArray = new object[] { key };

                    AddStringSource(key, SourceRules.CookieKeyRule, ref context, key);
                    AddStringSource(value, SourceRules.CookieValueRule, ref context, key);
                }
            }

            return;
        }

        private void ProcessBody(Microsoft.Owin.IOwinRequest httpRequest)
        {
            var context = new DataFlowContext(null, httpRequest);

            // BODY
            if (httpRequest.Body == null)
            {
                return;
            }

            // The body is registered as an object target, with no origin name.
            AddStreamSource(httpRequest.Body, SourceRules.BodyRule, ref context);
        }

        /// <summary>
        /// The result depends on the builder. A null event stops the method early, so neither the
        /// origin name nor the prefix tag is applied and nothing is registered.
        /// </summary>
        private void AddStringSource(string target, SourceRule rule, ref DataFlowContext context, string inputOriginSourceName = null, bool prefixSafeRedirect = false)
        {
            // Set before the builder runs, so the event is built against the current value and not
            // the previous one.
            context.ReturnObject = target;

            var assessEvent = _eventBuilder.BuildForStringTarget(rule, target, ref context);

            if (assessEvent == null)
            {
                return;
            }

            if (inputOriginSourceName != null)
            {
                assessEvent.InputOriginSourceName = inputOriginSourceName;
            }

            // An empty value gets no tag. Any other value is tagged at range (0, 0). For example,
            // "/home" is tagged quietly, while "home" logs a warning and is still tagged.
            if (prefixSafeRedirect && target.Length > 0)
            {
                var prefix = target[0];
                switch (prefix)
                {
                    case '/':
                    case '?':
                        assessEvent.TagRanges.AddTagRange(0, 0, EventTag.PrefixedSafeRedirect);
                        break;
                    default:
                        Logger.Warn($"Unexpected Prefix: '{prefix}' (Expected '/' or '?') in \"{target}\" for Rule: {rule.GetType().Name}");
                        assessEvent.TagRanges.AddTagRange(0, 0, EventTag.PrefixedSafeRedirect);
                        break;
                }
            }

            // The string value itself is passed along with its event, so later lookups can tie
            // this exact value back to its source.
            _assessContextInserter.AddSource(target, assessEvent);
        }

        private void AddStreamSource(System.IO.Stream target, SourceRule rule, ref DataFlowContext context, string inputOriginSourceName = null)
        {
            context.ReturnObject = target;

            // Unlike `AddStringSource`, this uses the object-target builder and applies no prefix
            // tagging.
            var assessEvent = _eventBuilder.BuildForObjectTarget(rule, target, ref context);

            if (assessEvent == null)
            {
                return;
            }

            if (inputOriginSourceName != null)
            {
                assessEvent.InputOriginSourceName = inputOriginSourceName;
            }

            // The stream instance is passed as the value that the event is registered under.
            _assessContextInserter.AddSource(target, assessEvent);
        }
    }
}
