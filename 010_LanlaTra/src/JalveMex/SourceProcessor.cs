/*
 * Registers the inputs of an HTTP request as data-flow sources: the path base, the path, the raw
 * query string, each query key and value, each header key and value apart from Host, and each
 * cookie key and value. For every input, AddStringSource asks the SourceEventBuilder for an event
 * under that input's rule, adds the origin name and an optional redirect tag, and passes the value
 * and its event to the AssessContextInserter. A single DataFlowContext is passed by ref through
 * all steps. Its ReturnObject and ParamArray are overwritten for each input, so an event sees
 * whatever values are set when it is built.
 */
using DalteNo;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

using NLog;

namespace JalveMex
{
    public class SourceProcessor : ISourceProcessor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SourceProcessor));

        /// <summary>
        /// Decides under each rule whether a value becomes a source event.
        /// </summary>
        private readonly SourceEventBuilder _eventBuilder;

        /// <summary>
        /// Receives each value together with its built event.
        /// </summary>
        private readonly AssessContextInserter _assessContextInserter;

        public SourceProcessor(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <summary>
        /// Processes the path first, then the query, headers and cookies.
        /// </summary>
        public void AddSources(HttpRequest httpRequest)
        {
            var context = new DataFlowContext(null, httpRequest, null, default);

            ProcessPath(httpRequest, ref context);
            HttpRequest request = httpRequest;
            ProcessQueryCollection(request, ref context);
            ProcessHeaders(httpRequest, ref context);
            ProcessCookies(httpRequest, ref context);
        }

        private void ProcessPath(HttpRequest httpRequest, ref DataFlowContext context)
        {
            // A non-empty PathBase or Path starts with '/' and a non-empty QueryString with '?',
            // which is the prefix AddStringSource expects for the redirect tag.
            AddStringSource(httpRequest.PathBase.Value, NetCoreSourceRules.PathBaseRule, ref context, prefixSafeRedirect: true);
            AddStringSource(httpRequest.Path.Value, NetCoreSourceRules.PathRule, ref context, prefixSafeRedirect: true);
            AddStringSource(httpRequest.QueryString.Value, NetCoreSourceRules.QuerystringRule, ref context, prefixSafeRedirect: true);
        }

        private void ProcessQueryCollection(HttpRequest httpRequest, ref DataFlowContext context)
        {
            var queryCollection = httpRequest.Query;
            if (queryCollection == null)
            {
                return;
            }

            foreach (var key in queryCollection.Keys)
            {
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                if (queryCollection.TryGetValue(key, out StringValues queryValues))
                {
                    // Set before the key source is added, so both the key event and the value
                    // events carry the current key.
                    context.ParamArray = new object[] { key };
                    AddStringSource(key, NetCoreSourceRules.QuerystringKeyRule, ref context, key);
                    foreach (string value in queryValues)
                    {
                        AddStringSource(value, NetCoreSourceRules.QuerystringValueRule, ref context, key);
                    }
                }
            }
        }

        private void ProcessHeaders(HttpRequest httpRequest, ref DataFlowContext context)
        {
            var headers = httpRequest.Headers;

            if (headers == null)
            {
                return;
            }

            foreach (var key in headers.Keys)
            {
                // Host and blank header names are skipped entirely.
                if (string.IsNullOrWhiteSpace(key) || string.Equals("host", key, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                if (headers.TryGetValue(key, out StringValues headerValues))
                {
                    AddStringSource(key, NetCoreSourceRules.HeaderKeyRule, ref context, key);
                    context.ParamArray = new object[] { key };
                    foreach (string value in headerValues)
                    {
                        // Referer values get their own rule; the match ignores case, so "referer"
                        // also counts.
                        var rule = string.Equals(key, "Referer", System.StringComparison.OrdinalIgnoreCase)
                            ? NetCoreSourceRules.RefererHeaderValueRule
                            : NetCoreSourceRules.HeaderValueRule;
                        AddStringSource(value, rule, ref context, key);
                    }
                }
            }
        }

        /// <summary>
        /// Public, unlike the other steps. It uses and updates the caller's context through ref.
        /// </summary>
        public void ProcessCookies(HttpRequest httpRequest, ref DataFlowContext context)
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
                AddStringSource(key, NetCoreSourceRules.CookieKeyRule, ref context, key);
                // A key with no retrievable value adds only the key source.
                if (cookies.TryGetValue(key, out string value))
                {
                    AddStringSource(value, NetCoreSourceRules.CookieValueRule, ref context, key);
                }
            }
        }

        /// <summary>
        /// ReturnObject is set to the target before the builder runs. A null event means the
        /// builder produced no source for this value, so nothing is tagged or inserted.
        /// </summary>
        private void AddStringSource(string target, SourceRule rule, ref DataFlowContext context, string inputOriginSourceName = null, bool prefixSafeRedirect = false)
        {
            context.ReturnObject = target;
            var e = _eventBuilder.BuildForStringTarget(rule, target, ref context);
            if (e == null)
            {
                return;
            }
            if (inputOriginSourceName != null)
            {
                e.InputOriginSourceName = inputOriginSourceName;
            }
            // The tag covers range (0, 0), the very start of the value. A value that starts with
            // something other than '/' or '?', such as "abc", logs a warning with 'a' but is still
            // tagged. Empty values get no tag.
            if (prefixSafeRedirect && target.Length > 0)
            {
                switch(target[0])
                {
                    case '?':
                    case '/':
                        break;
                    default:
                        Logger.Warn(string.Format("Unexpected Prefix: '{0}' (Expected '/' or '?') in \"{1}\" for Rule: {2}", target[0], target, rule.GetType().Name));
                        break;
                }
                e.TagRanges.AddTagRange(0, 0, "PREFIXED_SAFE_REDIRECT");
            }
            // The event is inserted even when no origin name or tag was added.
            _assessContextInserter.AddSource(target, e);
        }
    }
}
