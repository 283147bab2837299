using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Http;
using LanlaTra.Product.Shared.Source;
using JetBrains.Annotations;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// This strategy inspects the args for NameValues collections and sources the keys and values.
    /// </summary>
    /// <seealso cref="LanlaTra.Instrumentation.ISourceStrategy" />
    public class NameValueCollectionSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// Keys are matched whole and case-sensitively against this fixed set; it is consulted only
        /// when the instance was built with ignoreSafeServerKeys.
        /// </summary>
        private static readonly Regex SafeServerKeys = new Regex("^(ALL_HTTP|^ALL_RAW|^APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_PASSWORD|^AUTH_TYPE|^AUTH_USER|^CACHE_URL|^UNICODE_CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SERVER_SUBJECT|^CERT_SUBJECT|^CONTENT_LENGTH|^CONTENT_TYPE|^GATEWAY_INTERFACE|^HTTP_ACCEPT|^HTTP_ACCEPT_ENCODING|^HTTP_ACCEPT_LANGUAGE|^HTTP_CACHE_CONTROL|^HTTP_CONNECTION|^HTTP_COOKIE|^HTTP_HOST|^HTTP_METHOD|^HTTP_REFERER|^HTTP_URL|^HTTP_USER_AGENT|^HTTP_VERSION|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^HTTP_UPGRADE_INSECURE_REQUESTS|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^QUERY_STRING|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^REMOTE_USER|^REQUEST_METHOD|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^UNENCODED_URL|^UNMAPPED_REMOTE_USER|^URL|^URL_PATH_INFO)$", RegexOptions.Compiled);

        private readonly bool _ignoreSafeServerKeys;
        /// <summary>
        /// The event builder
        /// </summary>
        private readonly SourceEventBuilder _eventBuilder;

        /// <summary>
        /// The assess context inserter
        /// </summary>
        private readonly IAssessContextInserter _assessContextInserter;

        /// <summary>
        /// Initializes a new instance of the <see cref="NameValueCollectionSourceStrategy" /> class.
        /// </summary>
        /// <param name="eventBuilder">The event builder.</param>
        /// <param name="assessContextInserter">The assess context inserter.</param>
        /// <param name="ignoreSafeServerKeys">Boolean indicating if safe asp.net server keys should be ignored.</param>
        public NameValueCollectionSourceStrategy(
            [NotNull] SourceEventBuilder eventBuilder,
            [NotNull] IAssessContextInserter assessContextInserter,
            bool ignoreSafeServerKeys = false)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            _ignoreSafeServerKeys = ignoreSafeServerKeys;
        }

        /// <summary>
        /// Executes the source strategy.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="target">The target.</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            if (target is NameValueCollection nvc)
            {
                // The whole collection is registered as one object source before any key is looked
                // at, so this happens even for server variables.
                var sensorEvent = _eventBuilder.BuildForObjectTarget(rule, nvc, ref context);

                if (sensorEvent != null)
                {
                    _assessContextInserter.AddSource(nvc, sensorEvent);
                }

                if (rule.SourceType == InputOriginSourceType.SERVER_VARIABLE)
                {
                    // We don't need to check keys since this is a server variables
                    return;
                }

                // Keys enumeration can throw ArgumentException, which is retried; after the fourth
                // failure the exception is rethrown to the caller.
                var tryCount = 0;
                var retryProcess = true;

                while (retryProcess)
                {
                    try
                    {
                        tryCount++;
                        // A retry reprocesses every key from the start, so keys handled before the
                        // failure may get duplicate source events.
                        ProcessKeys(rule, ref context, nvc);
                        retryProcess = false;
                    }
                    catch (ArgumentException)
                    {
                        // If this exception gets thrown, we'll retry the operation to be safe
                        if (tryCount > 3)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Iterates over keypairs, inspecting the keys for sources
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="nvc">The NVC.</param>
        private void ProcessKeys(SourceRule rule, ref DataFlowContext context, NameValueCollection nvc)
        {
            // Count is re-read on each pass, so the loop follows the collection's current size.
            for (int index = 0; index < nvc.Keys.Count; index++)
            {
                var key = nvc.Keys[index];
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // For headers, a key that is itself the interned instance is skipped; this is
                // tested by reference to the intern pool entry.
                if (rule.SourceType == InputOriginSourceType.HEADER && ReferenceEquals(string.IsInterned(key), key))
                {
                    continue;
                }

                if (_ignoreSafeServerKeys && SafeServerKeys.IsMatch(key))
                {
                    continue;
                }

                var sensorEvent = _eventBuilder.BuildForStringTarget(rule, key, ref context);
                if (sensorEvent == null)
                {
                    continue;
                }

                // Any source type other than HEADER reaching here is labelled SERVER_VARIABLE_KEY,
                // since this method never runs for SERVER_VARIABLE rules themselves.
                sensorEvent.InputOriginSourceType = rule.SourceType == InputOriginSourceType.HEADER ? InputOriginSourceType.HEADER_KEY : InputOriginSourceType.SERVER_VARIABLE_KEY;
                sensorEvent.InputOriginSourceName = key;

                _assessContextInserter.AddSource(key, sensorEvent);
            }
        }
    }
}
