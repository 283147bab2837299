namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    using DalteNo.Policy.Dataflow;
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Sensors.DataFlow;
    using System.Collections.Specialized;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Records the collection as a whole, then records each acceptable key as its own source.
    /// </summary>
    public class NameValueCollectionSourceStrategy : ISourceStrategy
    {
        // The http headers we don't actually generate source events for
        private static readonly Regex _safeServerHeadersRegex = new Regex(@"^(ALL_HTTP|^ALL_RAW|^APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_PASSWORD|^AUTH_TYPE|^AUTH_USER|^CACHE_URL|^UNICODE_CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SERVER_SUBJECT|^CERT_SUBJECT|^CONTENT_LENGTH|^CONTENT_TYPE|^GATEWAY_INTERFACE|^HTTP_ACCEPT|^HTTP_ACCEPT_ENCODING|^HTTP_ACCEPT_LANGUAGE|^HTTP_CACHE_CONTROL|^HTTP_CONNECTION|^HTTP_COOKIE|^HTTP_HOST|^HTTP_METHOD|^HTTP_REFERER|^HTTP_URL|^HTTP_USER_AGENT|^HTTP_VERSION|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^HTTP_UPGRADE_INSECURE_REQUESTS|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^QUERY_STRING|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^REMOTE_USER|^REQUEST_METHOD|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^UNENCODED_URL|^UNMAPPED_REMOTE_USER|^URL|^URL_PATH_INFO)$", RegexOptions.Compiled);

        /// <summary>
        /// If set to true it ignores a list of special headers
        /// </summary>
        private readonly bool _ignoreSafeServerKeys;

        /// <summary>
        /// The <see cref="SourceEventBuilder"/> instance for this instance
        /// </summary>
        private readonly SourceEventBuilder _eventBuilder;

        /// <summary>
        /// Used to insert events into the <see cref="AssessManager"/>.
        /// </summary>
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// This defines a strategy for handling <see cref="NameValueCollection"/> types
        /// </summary>
        /// <param name="eventBuilder">The <see cref="SourceEventBuilder"/> instance for this instance</param>
        /// <param name="assessContextInserter">Used to insert events into the <see cref="AssessManager"/>.</param>
        /// <param name="ignoreSafeServerKeys">defines if we should ignore the safe server headers we do not care about for vulnerabilities</param>
        public NameValueCollectionSourceStrategy(
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter,
            bool ignoreSafeServerKeys = false)
        {
            this._eventBuilder = eventBuilder;
            this._assessContextInserter = assessContextInserter;
            this._ignoreSafeServerKeys = ignoreSafeServerKeys;
        }

        /// <summary>
        /// Perform the strategy.
        /// </summary>
        /// <param name="rule">A <see cref="SourceRule"/> to be used during strategy execution.</param>
        /// <param name="context">The context for the current data flow.</param>
        /// <param name="target">The target of the strategy.</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            if (!(target is NameValueCollection nameValueCollection))
            {
                return;
            }

            // The whole-collection event is independent of the per-key events. Keys are processed
            // even when this event is null.
            var evt = this._eventBuilder.BuildForObjectTarget(rule, nameValueCollection, ref context);
            if (evt != null)
            {
                this._assessContextInserter.AddSource(nameValueCollection, evt);
            }

            this.ProcessItems(rule, ref context, nameValueCollection);
        }

        /// <summary>
        /// Process all of the items in the <see cref="NameValueCollection"/> to generate new source events
        /// based on the keys in the collection.
        /// </summary>
        /// <param name="rule">A <see cref="SourceRule"/> to be used during strategy execution.</param>
        /// <param name="context">The context for the current data flow.</param>
        /// <param name="nameValueCollection">The collection of name value pairs to be processed.</param>
        private void ProcessItems(SourceRule rule, ref DataFlowContext context, NameValueCollection nameValueCollection)
        {
            for (int i = 0; i < nameValueCollection.Count; i++)
            {
                var keyName = nameValueCollection.Keys[i];
                // For header rules, a key whose instance is the interned string is skipped. Header
                // keys built from request text are normally not interned, so they pass.
                if (string.IsNullOrEmpty(keyName) ||
                    rule.SourceType == InputOriginSourceType.HEADER &&
                    string.IsInterned(keyName) == keyName)
                {
                    continue;
                }

                // && binds tighter than ||. A key is therefore skipped when the flag is set and
                // the regex matches, or, whatever the flag, when the rule's source type is not
                // PARAMETER, QUERYSTRING or HEADER.
                if (this._ignoreSafeServerKeys &&
                    _safeServerHeadersRegex.IsMatch(keyName) ||
                    (rule.SourceType != InputOriginSourceType.PARAMETER &&
                    rule.SourceType != InputOriginSourceType.QUERYSTRING &&
                    rule.SourceType != InputOriginSourceType.HEADER))
                {
                    continue;
                }

                var evt = this._eventBuilder.BuildForStringTarget(rule, keyName, ref context);
                if (evt == null)
                {
                    continue;
                }

                // Header rules label keys HEADER_KEY. Parameter and query-string rules label them
                // PARAMETER_KEY.
                evt.InputOriginSourceType = rule.SourceType == InputOriginSourceType.HEADER ? InputOriginSourceType.HEADER_KEY : InputOriginSourceType.PARAMETER_KEY;
                evt.InputOriginSourceName = keyName;
                this._assessContextInserter.AddSource(keyName, evt);
            }
        }
    }
}
