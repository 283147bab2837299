/*
 * Turns an ASP.NET Core request's path parts, query keys and values, header keys and values, and
 * cookie keys and values into source events, each tied to a rule created by name from the rule
 * factory. AddSources walks these groups in a fixed order and shares one DataflowContext passed by
 * ref, so ParamArray and ReturnObject carry the current item into the event builder. AddSource
 * handles a single named source and picks the string or object path by the runtime type. When the
 * builder returns no event the item is skipped. Otherwise the event gets its origin name and, for
 * path parts, a safe-redirect tag, and is handed with its target to the context inserter.
 */
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Source.Creation;
using Microsoft.AspNetCore.Http;
using NLog;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;

namespace JalveMex.Product.Assess
{
    /// <summary>
    /// The entry point for sources of .NetCore
    /// </summary>
    public class SourceProcessor : ISourceProcessor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SourceProcessor));

        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;
        private readonly ISourceRuleFactory _sourceRuleFactory;


        public SourceProcessor(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter, ISourceRuleFactory sourceRuleFactory)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            _sourceRuleFactory = sourceRuleFactory;
        }

        public void AddSources(HttpRequest httpRequest)
        {
            // The context starts with only the request set; the process methods then overwrite
            // ParamArray and ReturnObject item by item.
            var defaultContext = new DataflowContext(null, httpRequest, null, null);
            ProcessPath(httpRequest, ref defaultContext);
            ProcessQueryCollection(httpRequest, ref defaultContext);
            ProcessHeaders(httpRequest, ref defaultContext);
            ProcessCookies(httpRequest, ref defaultContext);
        }

        public void AddSource(string ruleName, ref DataflowContext context, object source)
        {
            var rule = _sourceRuleFactory.Create(ruleName);
            if(source is string stringSource)
            {
                // ReturnObject is left untouched here, so the caller's context keeps its own
                // return value.
                AddStringSource(stringSource, rule, ref context, storeTargetInReturnObject: false);
            }
            else
            {
                AddObjectSource(source, rule, ref context, storeTargetInReturnObject: false);
            }
        }

        private void ProcessPath(HttpRequest httpRequest, ref DataflowContext context)
        {
            var pathBase = httpRequest.PathBase; 
            
            // PathBase, Path and QueryString values normally begin with '/' or '?', so each is
            // registered with the safe-redirect prefix tag. An empty or null value gets no tag.
            AddStringSource(pathBase.Value, _sourceRuleFactory.Create("AspNetCore PathBase"), ref context,
                        storeTargetInReturnObject: true, prefixSafeRedirect: true);

            var path = httpRequest.Path;

            AddStringSource(path.Value, _sourceRuleFactory.Create("AspNetCore Path"), ref context,
                        storeTargetInReturnObject: true, prefixSafeRedirect: true);

            var queryString = httpRequest.QueryString;

            AddStringSource(queryString.Value, _sourceRuleFactory.Create("AspNetCore QueryString"), ref context,
                        storeTargetInReturnObject: true, prefixSafeRedirect: true);
        }

        private void ProcessQueryCollection(HttpRequest httpRequest, ref DataflowContext context)
        {
            var query = httpRequest.Query;

            // A missing collection adds no sources.
            if (query == null)
            {
                return;
            }

            foreach(var key in query.Keys)
            {
                // Empty keys are skipped together with their values.
                if(string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // ParamArray is set to the key before both the key event and its value events, so
                // every value event sees the key it belongs to.
                context.ParamArray = new object[] { key };

                AddStringSource(key, _sourceRuleFactory.Create("AspNetCore QueryString Key"), ref context,
                    inputOriginSourceName: key, storeTargetInReturnObject: true);

                if (!query.TryGetValue(key, out var values))
                {
                    continue;
                }

                foreach (var value in values)
                {
                    // A rule is created for every value, and the key is recorded as the input
                    // origin name.
                    AddStringSource(value, _sourceRuleFactory.Create("AspNetCore QueryString Value"), ref context,
                        inputOriginSourceName: key, storeTargetInReturnObject: true);
                }
            }
        }

        private void ProcessHeaders(HttpRequest httpRequest, ref DataflowContext context)
        {
            var headers = httpRequest.Headers;

            if (headers == null)
            {
                return;
            }

            // Keys that are blank or whitespace are skipped, as are host and content-length,
            // whatever their casing.
            foreach (var key in headers.Keys)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // host and content-length are often parsed, don't think it's needed 
                if (string.Equals("host", key, System.StringComparison.InvariantCultureIgnoreCase) 
                    || string.Equals("content-length", key, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                context.ParamArray = new object[] { key };

                AddStringSource(key, _sourceRuleFactory.Create("AspNetCore Header Keys"),  ref context,
                    inputOriginSourceName: key, storeTargetInReturnObject: true);

                if (!headers.TryGetValue(key, out var values))
                {
                    continue;
                }

                foreach (var value in values)
                {
                    // Referer values get their own rule, matched case-insensitively; all other
                    // header values share the generic header rule.
                    var rule = string.Equals(key, "Referer", System.StringComparison.OrdinalIgnoreCase) 
                        ? _sourceRuleFactory.Create("AspNetCore Referer Header Value") 
                        : _sourceRuleFactory.Create("AspNetCore Header Values");
                    AddStringSource(value, rule, ref context,
                        inputOriginSourceName: key, storeTargetInReturnObject: true);
                }
            }
        }

        /// <summary>
        /// Each cookie key has a single value; null values are skipped after the key itself has
        /// been recorded.
        /// </summary>
        public void ProcessCookies(HttpRequest httpRequest, ref DataflowContext context)
        {
            var cookies = httpRequest.Cookies;

            if (cookies == null)
            {
                return;
            }

            foreach (var key in cookies.Keys)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                context.ParamArray = new object[] { key };

                AddStringSource(key, _sourceRuleFactory.Create("AspNetCore Cookie Keys"), ref context,
                    inputOriginSourceName: key,  storeTargetInReturnObject: true);

                if (!cookies.TryGetValue(key, out var value))
                {
                    continue;
                }

                if (value == null)
                {
                    continue;
                }

                AddStringSource(value, _sourceRuleFactory.Create("AspNetCore Cookies Values"), ref context,
                    inputOriginSourceName: key, storeTargetInReturnObject: true);
            }
        }

        /// <summary>
        /// ReturnObject is set before building because the builder reads the context by ref. A null
        /// event means nothing is recorded, and no origin name or tag is added.
        /// </summary>
        private void AddStringSource(string target, SourceRule rule, ref DataflowContext context,
            string inputOriginSourceName = null, bool prefixSafeRedirect = false, bool storeTargetInReturnObject = true)
        {
            if (storeTargetInReturnObject)
            {
                context.ReturnObject = target;
            }

            var assessEvent = _eventBuilder.BuildForStringTarget(rule, target, ref context);
            if (assessEvent == null)
            {
                return;
            }

            if (inputOriginSourceName != null)
            {
                assessEvent.InputOriginSourceName = inputOriginSourceName;
            }

            // A first character other than '/' or '?' only logs a warning; the tag is still added.
            // For example, "?q=1" is tagged silently, while "abc" logs a warning and is tagged as
            // well.
            if (prefixSafeRedirect && target != null)
            {
                if (target.Length > 0)
                {
                    var prefix = target[0];
                    if (prefix != '/' && prefix != '?')
                    {
                        Logger.Warn(System.String.Format("Unexpected Prefix: '{0}' (Expected '/' or '?') in \"{1}\" for Rule: {2}", prefix, target, rule.GetType().Name));
                    }

                    var tagRanges = assessEvent.TagRanges;
                    if (tagRanges != null)
                    {
                        // The zero-length range at offset 0 marks the start of the target rather
                        // than any of its characters.
                        tagRanges.AddTagRange(0, 0, EventTag.PrefixedSafeRedirect);
                    }
                }
            }

            // The raw target is passed alongside the event so the inserter can associate the event
            // with that exact string.
            _assessContextInserter.AddSource(target, assessEvent);
        }

        /// <summary>
        /// Separate method for sources that are not strings
        /// </summary>
        /// <param name="target"></param>
        /// <param name="rule"></param>
        /// <param name="context"></param>
        /// <param name="inputOriginSourceName"></param>
        /// <param name="storeTargetInReturnObject"></param>
        private void AddObjectSource(object target, SourceRule rule, ref DataflowContext context, 
                string inputOriginSourceName = null, bool storeTargetInReturnObject = true)
        {
            // Follows the same steps as AddStringSource but uses the object builder and adds no
            // prefix tag.
            if (storeTargetInReturnObject)
            {
                context.ReturnObject = target;
            }

            var assessEvent = _eventBuilder.BuildForObjectTarget(rule, target, ref context);
            if (assessEvent == null)
            {
                return;
            }

            if (inputOriginSourceName != null)
            {
                assessEvent.InputOriginSourceName = inputOriginSourceName;
            }

            _assessContextInserter.AddSource(target, assessEvent);
        }

    }
}
