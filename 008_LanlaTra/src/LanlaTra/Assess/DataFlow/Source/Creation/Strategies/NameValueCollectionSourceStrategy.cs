/*
 * Creates dataflow source events for a NameValueCollection target: one event for the collection as
 * a whole, then one for each qualifying key. A key is skipped when it is null or empty, when a
 * header rule's key text is already in the string intern pool, or when it exactly matches a name
 * in _safeServerKeys, unless the constructor flag turns that filter off. Each created event is
 * registered with the assess context against the collection or the key string.
 */
using System.Collections.Specialized;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class NameValueCollectionSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// When true, the server-variable name list is not applied, so those keys also become
        /// sources.
        /// </summary>
        private readonly bool _ignoreSafeServerKeys;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public NameValueCollectionSourceStrategy(
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter,
            bool ignoreSafeServerKeys = false)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            _ignoreSafeServerKeys = ignoreSafeServerKeys;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // Targets that are not collections, including null, produce no events.
            if (!(target is NameValueCollection nvc))
            {
                return;
            }

            // The collection-level event is optional, and key processing runs even when it is
            // null.
            var sensorEvent = _eventBuilder.BuildForObjectTarget(rule, nvc, ref context);
            if (sensorEvent != null)
            {
                _assessContextInserter.AddSource(nvc, sensorEvent);
            }

            ProcessKeys(rule, ref context, nvc);
        }

        private void ProcessKeys(SourceRule rule, ref DataFlowContext context, NameValueCollection nvc)
        {
            // Only keys are turned into sources here; values are never visited. Count is the
            // number of distinct keys, and a key may be null.
            for (var i = 0; i < nvc.Count; i++)
            {
                var key = nvc.Keys[i];
                // string.IsInterned returns the pooled instance or null, and == compares text, so
                // header keys whose text is already interned are skipped. With the default flag,
                // "HTTP_HOST" is skipped while "X_TOKEN" goes on.
                if (string.IsNullOrEmpty(key) ||
                    (rule.SourceType == InputOriginSourceType.HEADER && string.IsInterned(key) == key) ||
                    (!_ignoreSafeServerKeys && _safeServerKeys.IsMatch(key)))
                {
                    continue;
                }
                AssessEvent assessEvent = null;
                // Source types other than these three produce no event, so the key is not
                // registered.
                switch (rule.SourceType)
                {
                    case InputOriginSourceType.PARAMETER:
                    case InputOriginSourceType.QUERYSTRING:
                    case InputOriginSourceType.HEADER:
                    {
                        assessEvent = _eventBuilder.BuildForStringTarget(rule, key, ref context, 0);
                        if (assessEvent != null)
                        {
                            // Parameter and query-string rules both yield QUERYSTRING, and the key
                            // itself becomes the source name.
                            assessEvent.InputOriginSourceType = rule.SourceType == InputOriginSourceType.HEADER ? 
                                InputOriginSourceType.HEADER : 
                                InputOriginSourceType.QUERYSTRING;
                            assessEvent.InputOriginSourceName = key;
                        }

                        break;
                    }
                }

                if (assessEvent != null)
                {
                    _assessContextInserter.AddSource(key, assessEvent);
                }
            }
        }
        /// <summary>
        /// The pattern is anchored at both ends and case-sensitive, so only an exact whole-key
        /// match counts: "URL" matches, but "URL2" or "url" does not. It is compiled once and
        /// shared by all instances.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _safeServerKeys = new System.Text.RegularExpressions.Regex("^(ALL_HTTP|^ALL_RAW|^APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_PASSWORD|^AUTH_TYPE|^AUTH_USER|^CACHE_URL|^UNICODE_CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SERVER_SUBJECT|^CERT_SUBJECT|^CONTENT_LENGTH|^CONTENT_TYPE|^GATEWAY_INTERFACE|^HTTP_ACCEPT|^HTTP_ACCEPT_ENCODING|^HTTP_ACCEPT_LANGUAGE|^HTTP_CACHE_CONTROL|^HTTP_CONNECTION|^HTTP_COOKIE|^HTTP_HOST|^HTTP_METHOD|^HTTP_REFERER|^HTTP_URL|^HTTP_USER_AGENT|^HTTP_VERSION|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^HTTP_UPGRADE_INSECURE_REQUESTS|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^QUERY_STRING|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^REMOTE_USER|^REQUEST_METHOD|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^UNENCODED_URL|^UNMAPPED_REMOTE_USER|^URL|^URL_PATH_INFO)$", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
