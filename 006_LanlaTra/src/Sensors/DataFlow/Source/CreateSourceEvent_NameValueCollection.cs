using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Tracks a whole NameValueCollection as an object source, then each of its keys as a string
    /// source.
    /// </summary>
    public class CreateSourceEvent_NameValueCollection : ICreateSourceEvent
    {

        /// <summary>
        /// Matches only whole IIS server variable names, because each alternative is anchored with
        /// ^ and the group ends in $. Used only when the constructor flag is set.
        /// </summary>
        private static readonly Regex IisServerVariablesKeywords = new Regex(
            @"^(ALL_HTTP|^ALL_RAW|^APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_PASSWORD|^AUTH_TYPE|^AUTH_USER|^CACHE_URL|^UNICODE_CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SERVER_SUBJECT|^CERT_SUBJECT|^CONTENT_LENGTH|^CONTENT_TYPE|^GATEWAY_INTERFACE|^HTTP_ACCEPT|^HTTP_ACCEPT_ENCODING|^HTTP_ACCEPT_LANGUAGE|^HTTP_CACHE_CONTROL|^HTTP_CONNECTION|^HTTP_COOKIE|^HTTP_HOST|^HTTP_METHOD|^HTTP_REFERER|^HTTP_URL|^HTTP_USER_AGENT|^HTTP_VERSION|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^HTTP_UPGRADE_INSECURE_REQUESTS|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^QUERY_STRING|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^REMOTE_USER|^REQUEST_METHOD|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^UNENCODED_URL|^UNMAPPED_REMOTE_USER|^URL|^URL_PATH_INFO)$",
            RegexOptions.Compiled);

        private bool _ignoreSafeServerKeys;

        /// <summary>
        /// With the default false, server variable names are not filtered out by name.
        /// </summary>
        public CreateSourceEvent_NameValueCollection(bool ignoreSafeServerKeys = false)
        {
            _ignoreSafeServerKeys = ignoreSafeServerKeys;
        }


        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            // Reads ReturnObject directly and ignores rule.Target, so this only suits rules whose
            // source is the return value.
            NameValueCollection targetNvc = context.ReturnObject as NameValueCollection;
            if (targetNvc == null)
            {
                return null;
            }

            // Create/Track source event for string as a whole
            // Check if we've been here before
            if (assessContext.TraceMap.TryGetValue(targetNvc, out _))
            {
                // No point in tracking this multiple times,
                // we'll track the keys when we hit them
                return null;
            }

            // Object-level ranges (-1..-1) mark the whole collection rather than a character span.
            TagRanges tagRanges = SourceTraceHelper.CreateTagRangesForObject(rule);

            MethodSnapshot methodSnapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, true);
            AssessEvent sourceEvent = AssessEventFactory.CreateForSource(rule, methodSnapshot, assessContext);
            sourceEvent.AddOperationProperty(rule.Operation);

            // Also add new source event to the map
            SourceTraceHelper.AddSourceTrace(targetNvc, sourceEvent, tagRanges, assessContext);


            // Create/Track source event for strings in the collection
            for (int i = 0; i < targetNvc.Count; i++)
            {
                // Only keys are tagged here, never the collection's values.
                string key = targetNvc.Keys[i];

                // We must have a key, otherwise we can't track the source
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // IIS goes through each request, populating each variable (and checking for ":Port"),
                // regardless if it is requested of not.  While we could control this via the agent rurleFile.json,
                // pull the logic in the agent to prevent unnecessary TS calls of these specific cases
                // Don't create/track source event for strings in this case
                if (rule.SourceType == InputOriginSourceType.NAME_VALUE_PARAMETER &&
                    // Server variable strings are interned.
                    string.IsInterned(key) == key)
                {
                    continue;
                }

                if (_ignoreSafeServerKeys &&
                    IisServerVariablesKeywords.IsMatch(key))
                {
                    continue;
                }

                // We want to include only header and name/value parameter source types
                if (rule.SourceType != InputOriginSourceType.HTTP_REQUEST_HEADERS &&
                    rule.SourceType != InputOriginSourceType.HTTP_RESPONSE_HEADERS &&
                    rule.SourceType != InputOriginSourceType.NAME_VALUE_PARAMETER)
                {
                    continue;
                }

                // We don't have to worry about nulls because SourceCancelConditionChain checks for it
                if (assessContext.TraceMap.TryGetValue(key, out AssessTrace _))
                {
                    // No point in tracking this multiple times,
                    // we'll track the keys when we hit them
                    continue;
                }


                // For a key "id" the range is 0..1.
                tagRanges = SourceTraceHelper.CreateTagRanges(rule, key.Length - 1);

                sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, key, assessContext);
                // Parameter keys are reported as form values and header keys as header values.
                sourceEvent.InputOriginSourceType = rule.SourceType == InputOriginSourceType.NAME_VALUE_PARAMETER ?
                    InputOriginSourceType.FORM_VALUE : // This matches the JEE sensor mapping
                    InputOriginSourceType.HTTP_HEADER_VALUE;
                sourceEvent.InputOriginSourceName = key;

                // Also add new source event to the map
                SourceTraceHelper.AddSourceTrace(key, sourceEvent, tagRanges, assessContext);
            }

            // Since we call CreateAndTrackSourceEvent directly we don't need this to be handled by SourceActionCustom
            return null;
        }
    }
}
