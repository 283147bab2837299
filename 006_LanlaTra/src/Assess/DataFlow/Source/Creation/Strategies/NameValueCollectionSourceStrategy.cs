/*
 * Marks a name-value collection as untrusted input and, for request parameter and cookie rules,
 * each of its keys as well. The collection gets one source event. Each key is then filtered, and
 * if it is kept it gets its own string source event labelled as a parameter or cookie name, with
 * the key as its source name. Well-known server variable names can optionally be skipped, so
 * values the server sets itself are not reported as user input.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class NameValueCollectionSourceStrategy : ISourceStrategy
    {
        private readonly bool _ignoreSafeServerKeys;
        /// <summary>
        /// Anchored whole-key match against a fixed list of server variable names, compiled once
        /// and shared by all instances. For example, "HTTP_HOST" matches while "HTTP_HOST_X" does
        /// not.
        /// </summary>
        private static readonly Regex _safeServerKeys = new Regex("^(ALL_HTTP|^ALL_RAW|^APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_PASSWORD|^AUTH_TYPE|^AUTH_USER|^CACHE_URL|^UNICODE_CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SERVER_SUBJECT|^CERT_SUBJECT|^CONTENT_LENGTH|^CONTENT_TYPE|^GATEWAY_INTERFACE|^HTTP_ACCEPT|^HTTP_ACCEPT_ENCODING|^HTTP_ACCEPT_LANGUAGE|^HTTP_CACHE_CONTROL|^HTTP_CONNECTION|^HTTP_COOKIE|^HTTP_HOST|^HTTP_METHOD|^HTTP_REFERER|^HTTP_URL|^HTTP_USER_AGENT|^HTTP_VERSION|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^HTTP_UPGRADE_INSECURE_REQUESTS|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^QUERY_STRING|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^REMOTE_USER|^REQUEST_METHOD|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^UNENCODED_URL|^UNMAPPED_REMOTE_USER|^URL|^URL_PATH_INFO)$", RegexOptions.Compiled);
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public NameValueCollectionSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter, bool ignoreSafeServerKeys = false)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            _ignoreSafeServerKeys = ignoreSafeServerKeys;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            if (!(target is NameValueCollection nvc))
            {
                return;
            }

            var sourceEvent = _eventBuilder.BuildForObjectTarget(rule, nvc, ref context);
            if (sourceEvent != null)
            {
                _assessContextInserter.AddSource(nvc, sourceEvent);
            }

            // Keys are processed even when the collection's own event could not be built.
            ProcessKeys(rule, ref context, nvc);
        }

        private void ProcessKeys(SourceRule rule, ref DataFlowContext context, NameValueCollection nvc)
        {
            for (var i = 0; i < nvc.Count; i++)
            {
                var key = nvc.Keys[i];
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // Skips cookie keys that are themselves the pooled interned instance of their
                // text, as keys taken from literals are.
                if (rule.SourceType == InputOriginSourceType.CookieValue && ReferenceEquals(string.IsInterned(key), key))
                {
                    continue;
                }

                if (_ignoreSafeServerKeys && _safeServerKeys.IsMatch(key))
                {
                    continue;
                }

                // Only form, query and cookie rules get per-key events. Other source types still
                // have the collection marked by Execute.
                if (rule.SourceType != InputOriginSourceType.FormValue &&
                    rule.SourceType != InputOriginSourceType.QueryParam &&
                    rule.SourceType != InputOriginSourceType.CookieValue)
                {
                    continue;
                }

                var eventKeyName = _eventBuilder.BuildForStringTarget(rule, key, ref context);
                if (eventKeyName == null)
                {
                    continue; // there was a sampling exception
                }

                // Example: a QueryParam rule with key "id" gives an event of type ParameterName
                // named "id", while a cookie rule gives CookieName.
                eventKeyName.InputOriginSourceType = rule.SourceType == InputOriginSourceType.CookieValue
                    ? InputOriginSourceType.CookieName
                    : InputOriginSourceType.ParameterName;
                eventKeyName.InputOriginSourceName = key;
                _assessContextInserter.AddSource(key, eventKeyName);
            }
        }
    }
}
