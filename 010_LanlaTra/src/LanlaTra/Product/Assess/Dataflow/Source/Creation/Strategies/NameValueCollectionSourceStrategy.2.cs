/*
 * Creates source events for a NameValueCollection: one object-level event for the whole
 * collection, then, unless the rule's source type is SERVER_VARIABLE, one string event per key.
 * Execute builds and registers the collection event, then runs ProcessKeys inside a retry loop.
 * ProcessKeys filters the keys, builds an event for each one that remains, labels it as a header
 * or parameter key named after itself, and registers it with the context inserter. Values get no
 * string event of their own here.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Shared.DataFlow.Source;
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Allows for the creation of source events for instances of System.Collections.Specialized.NameValueCollection
    /// </summary>
    public class NameValueCollectionSourceStrategy : ISourceStrategy
    {

        /// <summary>
        /// Anchored whole-key match against a fixed list of server variable names such as
        /// REMOTE_ADDR or HTTP_HOST; it is consulted only when _ignoreSafeServerKeys is set.
        /// </summary>
        private static readonly Regex SafeServerKeys = new Regex(
            "^(ALL_HTTP|^ALL_RAW|^APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_PASSWORD|^AUTH_TYPE|^AUTH_USER|^CACHE_URL|^UNICODE_CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SERVER_SUBJECT|^CERT_SUBJECT|^CONTENT_LENGTH|^CONTENT_TYPE|^GATEWAY_INTERFACE|^HTTP_ACCEPT|^HTTP_ACCEPT_ENCODING|^HTTP_ACCEPT_LANGUAGE|^HTTP_CACHE_CONTROL|^HTTP_CONNECTION|^HTTP_COOKIE|^HTTP_HOST|^HTTP_METHOD|^HTTP_REFERER|^HTTP_URL|^HTTP_USER_AGENT|^HTTP_VERSION|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^HTTP_UPGRADE_INSECURE_REQUESTS|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^QUERY_STRING|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^REMOTE_USER|^REQUEST_METHOD|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^UNENCODED_URL|^UNMAPPED_REMOTE_USER|^URL|^URL_PATH_INFO)$",
            RegexOptions.Compiled);

        private readonly bool _ignoreSafeServerKeys;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="eventBuilder"><see cref="SourceEventBuilder"/></param>
        /// <param name="ignoreSafeServerKeys">A flag that skips the creation of source events for keys
        /// that are classified by the SafeServerKeys regular expression as safe.</param>
        public NameValueCollectionSourceStrategy(SourceEventBuilder eventBuilder, 
            IAssessContextInserter assessContextInserter,
            bool ignoreSafeServerKeys = false)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            _ignoreSafeServerKeys = ignoreSafeServerKeys;
        }

        /// <summary>
        /// Executes the source strategy for the given target of an instance of System.Collections.Specialized.NameValueCollection
        /// </summary>
        /// <param name="rule"><see cref="SourceRule"/></param>
        /// <param name="context"><see cref="DataFlowContext"/></param>
        /// <param name="target">An instance of System.Collections.Specialized.NameValueCollection</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var nvc = target as NameValueCollection;
            if (nvc == null)
                return;

            var sourceEvent = _eventBuilder.BuildForObjectTarget(rule, nvc, ref context);

            if (sourceEvent != null)
            {
                _assessContextInserter.AddSource(nvc, sourceEvent);
            }

            // Server variable collections stop after the collection event, so no key events are
            // made for them and the SafeServerKeys filter only affects other source types.
            if (rule.SourceType == InputOriginSourceType.SERVER_VARIABLE)
                return;

            int retry = 0;
            bool moreKeysToProcess = true;
            do
            {
                try
                {
                    retry++;
                    // to avoid the "Collection was modified; enumeration operation may not execute" exception,
                    // we retry a few times.
                    ProcessKeys(rule, ref context, nvc);
                    moreKeysToProcess = false;
                }
                catch (ArgumentException)
                {
                    // retry is incremented before each pass, so three failed passes are swallowed
                    // and a fourth ArgumentException is rethrown; each retry calls ProcessKeys
                    // again from the first key.
                    if (retry > 3) throw;
                }
            } while (moreKeysToProcess);
        }

        private void ProcessKeys(SourceRule rule, ref DataFlowContext context, NameValueCollection nvc)
        {
            // Keys.Count is read on every iteration, so the loop bound follows the collection as
            // it is at that moment.
            for (var i = 0; i < nvc.Keys.Count; i++)
            {
                var key = nvc.Keys[i];
                // Because && binds tighter than ||, a key is skipped if it is null or empty, if
                // the source is a header and the key is the interned string instance itself (as
                // string literals are), or if the filter flag is set and the key matches
                // SafeServerKeys.
                if (string.IsNullOrEmpty(key) ||
                    rule.SourceType == InputOriginSourceType.HEADER && ReferenceEquals(string.IsInterned(key), key) ||
                    _ignoreSafeServerKeys && SafeServerKeys.IsMatch(key)
                    ) continue;
                AssessEvent s = _eventBuilder.BuildForStringTarget(rule, key, ref context);
                if (s == null)
                    continue;
                // Header sources label their keys HEADER_KEY; every other source type falls back
                // to PARAMETER_KEY.
                s.InputOriginSourceType = rule.SourceType == InputOriginSourceType.HEADER
                    ? InputOriginSourceType.HEADER_KEY
                    : InputOriginSourceType.PARAMETER_KEY;
                // Use key for sourceKey
                s.InputOriginSourceName = key;
                _assessContextInserter.AddSource(key, s);
            }
        }
    }
}
